using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Audio;
using LiteNetLib.Utils;
using Silk.NET.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
readonly record struct Passage(int AgroundFrames, int Announced, float WorstExcess, int AirFrames, int Splashes, float EndX, float EndY, float EndHeadway);

/// <summary>What one fight hands the next: the keeper, the player, the entity list he lives in, the world, and every chunk stamped so far.</summary>
sealed class FightRig
{
public required DungeonKeeper Keeper;
public required Player Player;
public required EntityManager Entities;
public required VoxelWorld World;
public required DungeonFeature Feature;
public required string Dir;
public readonly List<string> Said = new();
public readonly List<string> Cards = new();
public readonly SoundLog Sounds = new();
/// <summary>
/// This is keyed by chunk coordinate, so stamping the same chunk again replaces the earlier entry.
/// </summary>
public readonly Dictionary<(int, int, int), Chunk> Stamped = new();
}

/// <summary>Both halves of one fight step-checked, the second one reloaded from the first one's save.</summary>
sealed class ReloadedFight
{
public required FightRig Before;
public required FightRig After;
public required SaveData Saved;
public required List<(int, int, int)> SlabCells;
/// <summary>
/// Health is captured when the save is made, for comparison with the reloaded half.
/// </summary>
public required float HealthAtSave;
}

/// <summary>Something laid down that can be looked at: its letters, where they are, how big, and what colour.</summary>
internal readonly record struct Written(string Text, float X, float Y, int Scale, Vector4 Colour)
{
    /// <summary>
    /// Text runs six pixels per letter at scale 1, less one trailing gap. For example, "Hi" at X
    /// 10, scale 2 ends at 10 + 2·6·2 − 2 = 32.
    /// </summary>
    public float Right => X + Text.Length * 6 * Scale - Scale;
    /// <summary>
    /// Letters are seven pixels tall before scaling.
    /// </summary>
    public float Bottom => Y + 7 * Scale;
}

/// <summary>A sound sink that writes down what the game asked it to play, so a check can read it.</summary>
sealed class SoundLog : ISoundSink
{
    public readonly List<string> Played = new();
    public void Play(string name, float volume = 1f, float pitch = 1f) => Played.Add(name);
    /// <summary>
    /// The position, volume and pitch are dropped. Only the order of names is kept for checks.
    /// </summary>
    public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Played.Add(name);
    public string Describe() => Played.Count == 0 ? "nothing at all" : string.Join(", ", Played);
}

/// <summary>A person to talk to, the dialogue box drawn for them, and a player to answer with.</summary>
sealed class Talk
{
    public readonly UiRenderer Ui;
    public readonly Widgets Widgets;
    public readonly DialogueScreen Box;
    public readonly Villager Person;
    public readonly Player Player = new();

    public Talk(UiRenderer ui, NpcTypeBlueprint type, int ring = 1, int coins = 0)
    {
        Ui = ui;
        Widgets = new Widgets(ui);
        Box = new DialogueScreen(Widgets) { RingOf = _ => ring };
        Person = new Villager(type, type.Id, "Wren Ashdown", "Testholm",
            new ValueTuple<int, int>(0, 0), Vector3.Zero, 0f, "", Gender.Male, null);
        // Empties whatever the new player starts with, so the purse holds exactly `coins`
        // afterwards.
        Player.TrySpend(Player.Coins);
        Player.GiveCoins(coins);
        Box.Open(Person, Player);
    }

    public void Frame()
    {
        Ui.Begin(TalkWidth, TalkHeight);
        // The mouse is placed off-screen so no choice is drawn as hovered.
        Widgets.BeginFrame(new Vector2(-1, -1));
        Box.Draw(TalkWidth, TalkHeight);
    }

    public (DialogueScreen.Choice Choice, float Y)? Row(string label)
    {
        // Returns the first drawn row with this exact label.
        foreach ((DialogueScreen.Choice Choice, float Y) row in Box.DrawnForChecks)
            if (row.Choice.Label == label) return row;
        return null;
    }

    public bool Press(string label)
    {
        var at = Row(label);
        // A label not drawn this frame counts as not pressed. Nothing is clicked.
        if (at is null) return false;
        // The click lands at x 530, 16 pixels below the row's recorded Y. It only hits if the row
        // was drawn in the last frame.
        bool was = Widgets.Click(new Vector2(530, at.Value.Y + 16f), false);
        // The rest of the line is shown at once, then a frame is drawn so the rows reflect the
        // press before the next lookup.
        Box.SayItAll();
        Frame();
        return was;
    }
}

/// <summary>Hands out a ring book for a check's `RingDatabase`, then gives back whatever the database it loaded left behind.</summary>
sealed class TrimmedRings : IDisposable
{
    public RingBook Book { get; }
    private readonly string _folder;

    public TrimmedRings()
    {
        // The GUID name keeps checks that run together from sharing a ring file.
        _folder = Path.Combine(Path.GetTempPath(),
            "belnozo_trims_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_folder);

        var db = new RingDatabase(Path.Combine(_folder, "rings.json"));
        Book = db.Book;

        for (int i = 0; i < db.Book.Rings.Count; i++)
        {
            // Ring i scales damage by 1 + 0.25i and health by 1 + 0.2i. For example, ring 2 gets
            // 1.5 and 1.4, and ring 0 stays at 1.
            db.Book.Rings[i].MobDamageScale = 1f + 0.25f * i;
            db.Book.Rings[i].MobHealthScale = 1f + 0.20f * i;
        }
        // This must be the last step, so the world only sees the database after every ring has
        // been rescaled.
        WorldRings.Adopt(db);
    }

    public void Dispose()
    {
        // The global rings are reset before the folder goes, so later checks never see the loaded
        // book. This happens even if the delete fails.
        WorldRings.Reset();
        // Only IO failures are swallowed here. Other exceptions still escape Dispose.
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

// ---- a generator's field, where the ground is chosen for the test ----------------------------

readonly record struct TakeoffRun(float? LeftAt, float BestAirspeed, float Highest);

readonly record struct FurnishedPiece(int Floor, float X0, float X1, float Z0, float Z1,
                                      string Asset, int Rot, string Name);

/// Flat ground that rises one block on every other band of `spacing` columns.
sealed class RoughField : IVoxelSource
{
    private readonly int spacing;
    public RoughField(int spacing) { this.spacing = spacing; }

    public BlockType GetBlock(int wx, int wy, int wz)
    {
        // Band index is wx / spacing, which truncates toward zero, so columns −(spacing−1) through
        // spacing−1 all sit in band 0 and stay flat. With spacing 4, columns 4..7 rise one block
        // and 8..11 do not. A spacing of zero or less gives flat ground everywhere.
        int top = GroundY + (spacing > 0 && ((wx / spacing) & 1) == 1 ? 1 : 0);
        // Nothing below y 0 is solid, so the field has a floor and empty space under it.
        return wy <= top && wy >= 0 ? BlockType.Stone : BlockType.Air;
    }

    public bool IsLoaded(int wx, int wy, int wz) => true;
}

/// <summary>A shelf-furniture workbench, seen from outside: the hooks a check drives it through.</summary>
sealed class ShelfBench
{
    public required string Name { get; init; }
    public required BenchKind Bench { get; init; }
    public required string[] Taught { get; init; }
    public required Func<string, string, int, ItemDefinition> Drawing { get; init; }
    public required Func<string> Natural { get; init; }
    public required Func<ItemDefinition, int> Blocks { get; init; }
    public required Func<ItemDefinition, string> Print { get; init; }
    public required IForgeTab Tab { get; init; }
    public required Action ReloadMine { get; init; }
    public required Action StartNew { get; init; }
    public required Action<ItemDefinition> EditDesign { get; init; }
    public required Action SaveDesign { get; init; }
    public required Func<int, int> Lay { get; init; }
    public required Func<int> OnBench { get; init; }
    public required Func<string> BenchPrint { get; init; }
    public required Func<bool, Func<ItemDefinition, bool>, ItemDefinition> Pick { get; init; }
}

/// <summary>A naming workbench, seen from outside: the hooks a check uses to draw, name, craft and finish a design.</summary>
sealed class NamingBench
{
    public required string Name { get; init; }
    public required BenchKind Bench { get; init; }
    public required string First { get; init; }
    public required string Other { get; init; }
    public required string[] Taught { get; init; }
    public required Func<string, string, ItemDefinition> Drawing { get; init; }
    public required IForgeTab Tab { get; init; }
    public required Action ReloadMine { get; init; }
    public required Action<int, int> Draw { get; init; }
    public required Action StartFirst { get; init; }
    public required Action StartOther { get; init; }
    public required Func<int, int> Lay { get; init; }
    public required Func<string> OwnName { get; init; }
    public required Func<bool, Func<ItemDefinition, bool>, ItemDefinition> Pick { get; init; }
    public required Func<Func<ItemDefinition, bool>, bool> Clone { get; init; }
    public required Action<ItemDefinition> EditDesign { get; init; }
    public required Action Craft { get; init; }
    public required Action SaveDesign { get; init; }
    public required Func<bool> Typing { get; init; }
    public required Action<char> Type { get; init; }
    public required Action<Key> Press { get; init; }
    public required Action<Action<ItemDefinition, bool>> Finished { get; init; }
}
}
