using System.Reflection;
using System.Runtime.CompilerServices;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Rendering;
using Xunit;

namespace Belnozo.Tests;

/// <summary>THE PIN, as the raid's own frame (TickRaid) plays it.</summary>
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
}
