/*
 * Drives the arrival of a loaded save up to its Shaping stage and checks that the story world
 * comes back. The Rig's private fields are filled by name: the world, authoritative mayor and
 * homestead keepers, a building forge over an empty temp folder, and a save holding one story camp
 * and one village edit. The private TickArrival then runs once by reflection, and the planning
 * task it starts is awaited before the world and the arrival camp are read.
 */
using System.Reflection;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;
using Xunit;

namespace Belnozo.Tests;

/// <summary>A loaded save's story world, as the arrival's own Shaping stage (TickArrival) lays it.</summary>
[Collection(nameof(SelfTestRun))]
public class StoryLoadTests
{
    /// <summary>The mayor's village edit and the saved Blackstake Hold come back with the save.</summary>
    [Fact]
    public void ShapingLaysTheSavedVillageEditAndStoryCamp()
    {
        var rig = new KeysTests.Rig();
        rig.Set("_world", rig.World);
        rig.Set("_mayors", new MayorKeeper { Authoritative = true });
        rig.Set("_homesteads", new HomesteadKeeper { Authoritative = true });
        // The Guid makes a new folder name, so both databases are built over a folder that holds
        // nothing.
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belnozo_storyload_" + Guid.NewGuid().ToString("N"))).FullName;
        rig.Set("_buildingForge", new BuildingForgeScreen(rig.Widgets, new BuildingDatabase(folder), new AssetDatabase(folder)));
        var camp = new SavedStorySite { X = 300, Z = -400, Poi = StoryCamp.LiveId };
        var save = new SaveData { StorySites = [camp] };
        // The record and its edit share the site 1000,2000, which is where EditOf is asked below.
        save.VillageTowns.Add(new VillageTownRecord { X = 1000, Z = 2000, Edit = new VillageEdit { SiteX = 1000, SiteZ = 2000 } });
        rig.Set("_arrivalSave", save);
        var arrival = Arrival.BackTo("story", LoadingTimes.InMemory());
        arrival.Reach(Arrival.Stage.Shaping);
        while (!rig.World.CanGenerate) Thread.Sleep(50);

        // TickArrival is private, so it is found by reflection and called with one frame of 0.016
        // s. It is called only after the poll above sees that the world can generate.
        typeof(Game).GetMethod("TickArrival", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(rig.Game, [arrival, 0.016f]);
        // Blocking on _arrivalPlanning makes the asserts see the planning's results rather than
        // race it.
        rig.Get<Task>("_arrivalPlanning").GetAwaiter().GetResult();

        Assert.NotNull(rig.World.Generator.Settlements.EditOf(1000, 2000));
        // Assert.Same demands the very SavedStorySite object from the save, not an equal one.
        Assert.Same(camp, rig.Get<SavedStorySite>("_arrivalCamp"));
    }
}
