using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Xunit;

namespace Belnozo.Tests;

/// <summary>THE PIN, as the raid's own frame (TickRaid) plays it, and the story's other fights as
/// theirs (TickSkeleton, TickPayback) play them.</summary>
[Collection(nameof(SelfTestRun))]
public class RaidPinTests
{
    const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>Thirty seconds into the fight the pin plays through and leaves the captain ENRAGED;
    /// a death then calls the pin and the rage off and gives the kit back as the fight began.</summary>
    [Fact]
    public void ThePinEndsEnragedAndADeathGivesTheKitBack()
    {
        var rig = new KeysTests.Rig();
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_pin_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        rig.Set("_world", rig.World);
        rig.Set("_items", rig.Items);
        rig.Set("_hud", new Hud(new UiRenderer()));
        rig.Set("_music", new MusicManager(folder, null!));
        rig.Set("_mobDatabase", new MobDatabase(folder));
        // The renderer's red eyes are the rig's: a scene with no window behind it.
        var scene = RuntimeHelpers.GetUninitializedObject(typeof(SceneRenderer));
        typeof(SceneRenderer).GetField("_player", Inside)!.SetValue(scene, RuntimeHelpers.GetUninitializedObject(typeof(CharacterRig)));
        rig.Set("_scene", scene);
        var player = rig.Player;
        var run = new RaidRun(RaidStage.Fight) { FightClock = Raid.PinAt, Kit = CaptainsKit.Take(player) };
        rig.Set("_raid", run);
        var tickRaid = typeof(Game).GetMethod("TickRaid", Inside)!;
        void Tick() => tickRaid.Invoke(rig.Game, [0.1f]);

        for (int i = 0; i < 200 && run.Pin != PinBeat.Done; i++) Tick();
        Tick();
        Assert.Equal(PinBeat.Done, run.Pin);
        Assert.True(player.EnragedBy(run));

        int level = player.Level, experience = player.Experience;
        player.RestoreVitals(level + 3, experience + 900, float.MaxValue, float.MaxValue);
        player.TakeDamage(100000f, default);
        for (int i = 0; i < 100 && run.Dying != -1f || i == 0; i++) Tick();
        Assert.True(player.IsAlive);
        Assert.Equal((PinBeat.None, false, level, experience), (run.Pin, player.EnragedBy(run), player.Level, player.Experience));
    }

    /// <summary>The mayor's words before the bell want no answer: they move on by themselves and
    /// the raid's song scene opens.</summary>
    [Fact]
    public void TheMayorsWordsMoveOnAndTheBellRings()
    {
        var rig = new KeysTests.Rig();
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_bell_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        rig.Set("_world", rig.World);
        rig.Set("_items", rig.Items);
        rig.Set("_hud", new Hud(new UiRenderer()));
        rig.Set("_music", new MusicManager(folder, null!));
        rig.Set("_mobDatabase", new MobDatabase(folder));
        var run = new RaidRun(RaidStage.Fight) { OpeningPending = true };
        rig.Set("_raid", run);
        var words = new Cutscene("mayor") { Talk = new StoryTalk(Raid.MayorLines("THE MAYOR"), Gender.Male, 1f, 1) };
        rig.Set("_cutscene", words);
        var tickRaid = typeof(Game).GetMethod("TickRaid", Inside)!;
        for (int i = 0; i < 600 && run.Beat == 0; i++)
        {
            words.Update(0.1f, 0.1f);
            tickRaid.Invoke(rig.Game, [0.1f]);
        }
        Assert.True(words.Closing);
        Assert.Equal("raid", rig.Get<Cutscene>("_cutscene").Name);
    }

    /// <summary>Through the fight the field is kept full: each one cut down is answered by another
    /// in by a way, out past the captain's reach, until the song is out.</summary>
    [Fact]
    public void TheFieldIsKeptFullUntilTheSongIsOut()
    {
        var rig = new KeysTests.Rig();
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_field_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string design in Directory.GetFiles(Paths.Mobs, "*.json")) File.Copy(design, Path.Combine(folder, Path.GetFileName(design)));
        var designs = new MobDatabase(folder);
        designs.Load();
        rig.Set("_world", rig.World);
        rig.Set("_items", rig.Items);
        rig.Set("_hud", new Hud(new UiRenderer()));
        rig.Set("_music", new MusicManager(folder, null!));
        rig.Set("_mobDatabase", designs);
        rig.Set("_entities", new EntityManager(rig.World, rig.Items, 4242, designs));
        var middle = new Vector3(0.5f, rig.World.Generator.GetHeight(0, 0) + 1f, 0.5f);
        for (int wait = 0; wait < 600 && rig.World.ColumnsReadyAround(middle, 4) < 1f; wait++)
        {
            rig.World.Update(middle);
            Thread.Sleep(50);
        }
        rig.Player.Position = middle;
        var run = new RaidRun(RaidStage.Fight) { Middle = middle, FightClock = 5f, SongClock = 30f, Kit = CaptainsKit.Take(rig.Player) };
        run.Ways.Add(new RaidWay(middle + new Vector3(80f, 0f, 0f), Vector3.UnitX, "gate"));
        rig.Set("_raid", run);
        var tickRaid = typeof(Game).GetMethod("TickRaid", Inside)!;
        for (int i = 0; i < 10; i++) tickRaid.Invoke(rig.Game, [0.1f]);
        Assert.NotEmpty(run.Bandits);
        Assert.All(run.Bandits, b => Assert.True(Vector3.Distance(b.Feet, middle) > 20f));

        run.Bandits.ForEach(b => b.ApplyDamage(b.MaxHealth * 10f, Vector3.Zero, null));
        run.SongClock = 1000f;
        tickRaid.Invoke(rig.Game, [0.1f]);
        Assert.Empty(run.Bandits);
    }

    /// <summary>When the wolf pack is down the skeleton is due, and a few seconds on it comes.</summary>
    [Fact]
    public void TheSkeletonComesAfterTheWolves()
    {
        var rig = new KeysTests.Rig();
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belnozo_bones_" + Guid.NewGuid().ToString("N"))).FullName;
        rig.Set("_world", rig.World);
        rig.Set("_vehicles", new VehicleKeeper(new VehicleDatabase(folder)));
        rig.Set("_dungeons", new DungeonKeeper(rig.World, rig.Get<EntityManager>("_entities"), rig.Items, null!, 4242));
        var middle = new Vector3(0.5f, rig.World.Generator.GetHeight(0, 0) + 1f, 0.5f);
        for (int wait = 0; wait < 600 && rig.World.ColumnsReadyAround(middle, 4) < 1f; wait++)
        {
            rig.World.Update(middle);
            Thread.Sleep(50);
        }
        rig.Player.Position = middle;
        typeof(Game).GetMethod("QueueSkeleton", Inside)!.Invoke(rig.Game, null);
        var run = rig.Get<SkeletonRun>("_skeleton");
        var tickSkeleton = typeof(Game).GetMethod("TickSkeleton", Inside)!;
        for (int i = 0; i < 300 && run.Bones == null; i++) tickSkeleton.Invoke(rig.Game, [0.1f]);
        Assert.NotNull(run.Bones);
        Assert.Contains(run.Bones, rig.Get<EntityManager>("_entities").Mobs);
    }

    /// <summary>A guard who leaves the world in the chief's fight is laid down again in his place, and
    /// when the chief falls all three get up and the ending comes to its talk.</summary>
    [Fact]
    public void TheGuardsGetUpAndTalkThoughOneWasReplaced()
    {
        var rig = new KeysTests.Rig();
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_payback_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        foreach (string design in Directory.GetFiles(Paths.Mobs, "*.json")) File.Copy(design, Path.Combine(folder, Path.GetFileName(design)));
        var designs = new MobDatabase(folder);
        designs.Load();
        rig.Set("_world", rig.World);
        rig.Set("_items", rig.Items);
        rig.Set("_mobDatabase", designs);
        var entities = new EntityManager(rig.World, rig.Items, 4242, designs);
        rig.Set("_entities", entities);
        rig.Set("_dungeons", new DungeonKeeper(rig.World, entities, rig.Items, null!, 4242));
        var middle = new Vector3(0.5f, rig.World.Generator.GetHeight(0, 0) + 1f, 0.5f);
        for (int wait = 0; wait < 600 && rig.World.ColumnsReadyAround(middle, 4) < 1f; wait++)
        {
            rig.World.Update(middle);
            Thread.Sleep(50);
        }
        rig.Player.Position = middle;
        var run = new PaybackRun(PaybackStage.Boss) { Muster = middle };
        rig.Set("_payback", run);
        var tickPayback = typeof(Game).GetMethod("TickPayback", Inside)!;
        tickPayback.Invoke(rig.Game, [0.1f]);
        Assert.Equal(3, run.Down.Count);

        entities.Dismiss(run.Guards[1]);
        tickPayback.Invoke(rig.Game, [0.1f]);
        run.Enter(PaybackStage.Aftermath);
        for (int i = 0; i < 600 && run.Beat < 2; i++) tickPayback.Invoke(rig.Game, [0.1f]);
        Assert.NotNull(rig.Get<Cutscene>("_cutscene").Talk);
    }
}
