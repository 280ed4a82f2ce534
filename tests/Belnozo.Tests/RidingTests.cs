/*
 * Builds on the KeysTests Rig, adds the keepers a frame of play reaches, then steps the game's
 * private UpdateGameplay by reflection. Each step is 0.05 seconds. Two tests hold keys while the
 * player rides a vehicle placed and mounted through VehicleKeeper. The third sets the player high
 * above a mountain column and checks StepReach. InTheFrame must set every field a frame reads, so
 * these tests fail in the frame when Game reaches a new keeper.
 */
using System.Numerics;
using System.Reflection;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The frame's own step (<c>UpdateGameplay</c>) on a ridden machine and on the mountain's
/// footing, with the keys held on the rig KeysTests and PlayingTests share.</summary>
public class RidingTests
{
    /// <summary>
    /// Game's field and method lookups here are private instance members, as in KeysTests.
    /// </summary>
    const BindingFlags Inside = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>W carries the captain and the machine he rides along the view; Shift opens a
    /// plane's throttle.</summary>
    [Fact]
    public void AHeldKeyDrivesTheRiddenMachine()
    {
        var rig = InTheFrame();
        var machines = new VehicleDatabase(Temp());
        machines.Load();
        var keeper = new VehicleKeeper(machines);
        rig.Set("_vehicles", keeper);
        // The start sits one unit above the generated height at column (0, 0), centred at 0.5 on x
        // and z.
        var start = new Vector3(0.5f, rig.World.Generator.GetHeight(0, 0) + 1f, 0.5f);
        rig.Player.Position = start;
        // Waits up to 600 times 50 ms, 30 seconds, until ColumnsReadyAround the start reaches 1.
        for (int wait = 0; wait < 600 && rig.World.ColumnsReadyAround(start, 2) < 1f; wait++)
        {
            rig.World.Update(start);
            Thread.Sleep(50);
        }
        var wagon = keeper.Place(VehicleKind.Car, start, 0f)!;
        Assert.True(keeper.Mount(rig.Player, wagon));
        // The view's flat forward is read before W is held, so the distance is measured along that
        // direction.
        Vector3 ahead = rig.Get<Camera>("_camera").FlatForward;
        rig.Keys.Press(Key.W);
        Frames(rig, 10);
        // Ten frames of 0.05 seconds is half a second, and the player must have gone more than one
        // unit along the view.
        Assert.True(Vector3.Dot(rig.Player.Position - start, ahead) > 1f, $"the captain stood at {rig.Player.Position}");
        // The rider's position is the wagon's position exactly.
        Assert.Equal(rig.Player.Position, wagon.Position);

        keeper.Eject(rig.Player, false);
        var plane = keeper.Place(VehicleKind.Plane, rig.Player.Position, 0f)!;
        keeper.Mount(rig.Player, plane);
        // The plane starts at airspeed 20, so any rise after ten frames with Shift held comes from
        // the throttle.
        plane.Airspeed = 20f;
        rig.Keys.Press(Key.ShiftLeft);
        Frames(rig, 10);
        Assert.True(plane.Airspeed > 20f, $"airspeed {plane.Airspeed}");
    }

    /// <summary>On the story's drive the wagon keeps its rider on the ride's own spot, whatever the
    /// held keys do to the machine.</summary>
    [Fact]
    public void TheStoryWagonKeepsItsRiderOnTheDrive()
    {
        var rig = InTheFrame();
        var machines = new VehicleDatabase(Temp());
        machines.Load();
        var keeper = new VehicleKeeper(machines);
        rig.Set("_vehicles", keeper);
        var start = new Vector3(0.5f, rig.World.Generator.GetHeight(0, 0) + 1f, 0.5f);
        rig.Player.Position = start;
        var wagon = keeper.Place(VehicleKind.Car, start, 0f)!;
        Assert.True(keeper.Mount(rig.Player, wagon));
        // The ride runs through two points, 40 and 80 units along z from the start, and is already
        // 20 units along.
        var ride = new StoryRide([start + new Vector3(0f, 0f, 40f), start + new Vector3(0f, 0f, 80f)]) { Along = 20f };
        rig.Set("_journey", new JourneyRun(JourneyStage.Drive) { Ride = ride, Wagon = wagon });
        rig.Keys.Press(Key.W);
        Frames(rig, 3);
        // Even with W held, the rider ends on the ride's wagon Feet after three frames.
        Assert.Equal(ride.Wagon.Feet, rig.Player.Position);
    }

    /// <summary>High on a mountain the foot reaches less far up each step.</summary>
    [Fact]
    public void TheMountainFootingShortensTheStep()
    {
        var rig = InTheFrame();
        var generator = rig.World.Generator;
        // Searches up to 4000 points on a 128-unit grid, 64 to a row; for example i = 65 gives
        // (128, 128). First throws if no mountain biome is found.
        var peak = Enumerable.Range(0, 4000).Select(i => (X: (i % 64) * 128, Z: (i / 64) * 128))
            .First(p => generator.NaturalBiome(p.X, p.Z) is Biome.Mountains or Biome.MegaMountains);
        // The player is set at height 230 above that mountain column before one frame is stepped.
        rig.Player.Position = new Vector3(peak.X + 0.5f, 230f, peak.Z + 0.5f);
        Frames(rig, 1);
        Assert.True(rig.Player.StepReach < 1f, $"reach {rig.Player.StepReach}");
    }

    /// <summary>
    /// Each call steps the private UpdateGameplay count times with 0.05 seconds per frame.
    /// </summary>
    static void Frames(KeysTests.Rig rig, int count)
    {
        var frame = typeof(Game).GetMethod("UpdateGameplay", Inside)!;
        for (int i = 0; i < count; i++) frame.Invoke(rig.Game, [0.05f]);
    }

    /// <summary>
    /// Makes a new uniquely named folder under the system temp folder and returns its full path, so
    /// each database gets a folder of its own.
    /// </summary>
    static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belnozo_ride_" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The rig with the keepers a frame of play reaches.</summary>
    static KeysTests.Rig InTheFrame()
    {
        var rig = new KeysTests.Rig();
        var entities = rig.Get<EntityManager>("_entities");
        var resources = new ResourceKeeper(rig.World);
        rig.Set("_world", rig.World);
        rig.Set("_items", rig.Items);
        rig.Set("_hud", new Hud(rig.Get<UiRenderer>("_ui")));
        rig.Set("_map", new MapScreen(rig.Widgets));
        rig.Set("_dialogue", new DialogueScreen(rig.Widgets));
        rig.Set("_music", new Belnozo.Audio.MusicManager(Temp(), null!));
        rig.Set("_doorRegistry", new BuildingDoorRegistry(rig.World));
        rig.Set("_homes", new HomeKeeper(rig.World));
        rig.Set("_dungeons", new DungeonKeeper(rig.World, entities, rig.Items, null!, 4242));
        rig.Set("_pois", new PoiKeeper(rig.World, entities, rig.Items, null!, 4242));
        rig.Set("_resources", resources);
        rig.Set("_wildFlax", new WildFlax(rig.World) { Resources = resources });
        rig.Set("_travel", new TravelKeeper(rig.World.Generator, new NpcTypeDatabase(Temp())));
        rig.Set("_weather", new WeatherKeeper(rig.World, new Random(1), WeatherTerrain.Of(rig.World.Generator)));
        rig.Set("_villagerSpawner", new VillagerSpawner(rig.World.Generator, rig.Items, new MobDatabase(Temp()), new NpcTypeDatabase(Temp())));
        rig.Set("_achievements", new AchievementKeeper(rig.Get<AchievementBook>("_achievementBook")));
        rig.Set("_boards", new TownBoardKeeper(rig.World, rig.Get<TownNeedDatabase>("_townNeeds")));
        rig.Set("_mayors", new MayorKeeper { Authoritative = true });
        rig.Set("_homesteads", new HomesteadKeeper { Authoritative = true });
        rig.Set("_buildingFurniture", new BuildingFurniture(rig.World, new BuildingDatabase(Temp())));
        rig.Set("_villageProps", new VillageProps(rig.World));
        return rig;
    }
}
