using System.Reflection;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Xunit;

namespace Belnozo.Tests;

/// <summary>The captain's own play, as the game joins it: E at a bench, the bag's UNEQUIP, DROP and
/// purse, LEVELS' +, the title's CHARACTER and the seeded start's sword.</summary>
[Collection(nameof(SelfTestRun))]
public class OwnPlayTests
{
    const BindingFlags Inside = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>E standing at a bench opens its screen; LEVELS' + spends a free point on what it names.</summary>
    [Fact]
    public void EAtABenchOpensItAndLevelsSpendsAPoint()
    {
        var (game, keys) = PlayingTests.StandInTheWorld();
        var player = Get<Player>(game, "_player");
        var widgets = Get<Widgets>(game, "_widgets");
        var levels = new LevelsScreen(widgets);
        Set(game, "_benches", new BenchKeeper(() => [(Benches.AssetOf(BenchKind.Vehicle), player.Position, true, 0)]));
        Set(game, "_vehicleForge", new VehicleForgeScreen(widgets, Get<VehicleDatabase>(game, "_machines")));
        Set(game, "_levels", levels);
        Set(game, "_character", new CharacterScreen(widgets, new CharacterWardrobe()));
        typeof(Game).GetMethod("WireOwnPlay", Inside)!.Invoke(game, null);
        player.ToggleUnlockAll();

        try
        {
            keys.Tap(Key.E);
            Assert.Null(game.Faulted);
            Assert.Equal("Vehicles", typeof(Game).GetField("_screen", Inside)!.GetValue(game)!.ToString());
        }
        finally { BenchSession.Close(); }   // the bench's session is the game's, static: the next test starts without it

        player.Attributes.Unspent = 1;
        int health = player.Attributes.Get(Belnozo.Core.Attribute.Health);
        Raise(levels, "SpendRequested", Belnozo.Core.Attribute.Health);
        Assert.Equal((health + 1, 0), (player.Attributes.Get(Belnozo.Core.Attribute.Health), player.Attributes.Unspent));
    }

    /// <summary>The bag's UNEQUIP takes worn gear to the bag, DROP puts an item on the ground and the
    /// purse's right-click drops one coin; the hand's refusal is said on the bag's notice.</summary>
    [Fact]
    public void TheBagUnequipsDropsAndDropsACoin()
    {
        var rig = new KeysTests.Rig();
        var bag = new InventoryScreen(rig.Widgets);
        rig.Set("_inventory", bag);
        typeof(Game).GetMethod("WireBagEquip", Inside)!.Invoke(rig.Game, null);
        var helm = ItemDefinition.NewArmour(EquipSlot.Head);
        rig.Player.Equipment.Equip(helm);

        Raise(bag, "UnequipRequested", EquipSlot.Head);
        Assert.Null(rig.Player.Equipment.Get(EquipSlot.Head));
        Assert.True(rig.Player.Inventory.IndexOf(helm) >= 0);

        Raise(bag, "DropRequested", helm);
        Assert.True(rig.Player.Inventory.IndexOf(helm) < 0);
        Assert.Contains(rig.Get<EntityManager>("_entities").Drops, d => ReferenceEquals(d.Item, helm));

        int coins = rig.Player.Coins;
        Raise(bag, "DropCoinRequested");
        Assert.Equal(coins - 1, rig.Player.Coins);

        Raise(bag, "UnequipRequested", EquipSlot.MainHand);
        Assert.Equal(BagRequests.HandIsTheBars, bag.Notice!.Value.Line);
    }

    /// <summary>The title's CHARACTER opens the mirror on a look: the wardrobe is loaded.</summary>
    [Fact]
    public void CharacterOpensOnALook()
    {
        var rig = new KeysTests.Rig();
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_mirror_" + Guid.NewGuid().ToString("N"));
        var library = new MobDatabase(Path.Combine(folder, "mobs"));
        library.Load();
        var mirror = new CharacterScreen(rig.Widgets, new CharacterWardrobe()) { GameLibrary = library };
        rig.Set("_character", mirror);
        Paths.PlayerCharactersOverride = Path.Combine(folder, "characters");
        try
        {
            typeof(Game).GetMethod("OpenScreen", Inside)!.Invoke(rig.Game, [Enum.Parse(typeof(Game).GetNestedType("Screen", BindingFlags.NonPublic)!, "Character")]);
            Assert.NotNull(mirror.Bench);
        }
        finally
        {
            Paths.PlayerCharactersOverride = null;
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Leaving the title's CHARACTER (Escape, as its BACK) brings the title menu back.</summary>
    [Fact]
    public void LeavingCharacterGoesBackToTheTitle()
    {
        var rig = new KeysTests.Rig();
        rig.Set("_character", new CharacterScreen(rig.Widgets, new CharacterWardrobe()));
        rig.Set("_benches", new BenchKeeper(() => []));
        rig.Set("_levels", new LevelsScreen(rig.Widgets));
        typeof(Game).GetMethod("WireOwnPlay", Inside)!.Invoke(rig.Game, null);
        rig.Show("Character");
        rig.Strike(Key.Escape);
        Assert.Equal("MainMenu", rig.Screen);
    }

    /// <summary>The seeded start's first choice, the shipped wooden sword, is one the captain can wield.</summary>
    [Fact]
    public void TheShippedStarterSwordIsWieldedWithoutRefusal()
    {
        var items = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), seedDerived: false);
        items.Load();
        var player = new Player();
        bool refused = false;
        player.Refused += _ => refused = true;
        var sword = items.Weapons.Single(w => w.Id == "wooden_sword");
        player.TakeStarterWeapon(sword);
        Assert.Same(sword, player.Equipment.MainHand);
        Assert.False(refused);
    }

    static T Get<T>(Game game, string field) => (T)typeof(Game).GetField(field, Inside)!.GetValue(game)!;
    static void Set(Game game, string field, object value) => typeof(Game).GetField(field, Inside)!.SetValue(game, value);
    static void Raise(object screen, string name, params object[] args) =>
        ((Delegate)screen.GetType().GetField(name, Inside)!.GetValue(screen)!).DynamicInvoke(args);
}
