using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The small questions the story's scenes ask of the game: whose town, which mayor, which
/// camp, where a face is, and where a camera films a talk from.</summary>
public sealed partial class Game
{
    /// <summary>The mayor of a town, while one of its people is drawn.</summary>
    private Villager? TheMayorOf((int x, int z, string biome)? town) =>
        town is { } t
            ? _villagers.FirstOrDefault(v => v.TypeId == "mayor" && v.Site is var (x, z) && x == t.x && z == t.z)
            : null;

    /// <summary>The bandits' camp PAYBACK goes to, as the planner laid it.</summary>
    private PoiFeature? CampSite(PaybackRun run) =>
        run.CampFeature ?? (run.Camp is var (x, z) ? PaybackWalls.CampAt(_world.Generator.Features, x, z) : null);

    /// <summary>The town guards' words, in a guard's voice of that town.</summary>
    private static StoryTalk GuardsTalk(PaybackRun run, IReadOnlyList<StoryLine> lines) =>
        new(lines, Gender.Male, DialogueScreen.VoiceOf("GUARD", run.Town?.Name ?? ""),
            DialogueScreen.PersonOf("GUARD", run.Town?.Name ?? ""));

    /// <summary>Where a creature's eyes are.</summary>
    private static Vector3 EyeOf(Mob mob) => mob.Feet + Vector3.UnitY * (mob.Height * NapDark);

    /// <summary>The walls the world is held by: PAYBACK's camp while it stands, else the party's.</summary>
    private void WearTheWalls()
    {
        var want = _paybackWalls ?? _partyWalls;
        if (_world is { } world && !ReferenceEquals(world.Walls, want)) world.Walls = want;
    }

    /// <summary>
    /// A talk filmed on someone: the camera stands before them, a little to one side, looking at
    /// their face, clear of the bodies about them; where no place is clear, the nearest story shot.
    /// </summary>
    private CameraPose TalkShotOn(Vector3 feet, Vector3 head, float facing, float height,
        IReadOnlyList<(Vector3 Feet, float Height)> bodies)
    {
        var front = new Vector3(MathF.Cos(facing), 0f, MathF.Sin(facing));
        var middles = bodies.Select(b => (b.Feet + Vector3.UnitY * (b.Height * 0.5f), b.Height)).ToList();
        return PeopleShot(head, front, 2.4f, 0.2f, 46f, [head], middles, "the talk");
    }

    /// <summary>A talk with one of the raid's town, filmed on them.</summary>
    private CameraPose RaidTalkShot(Villager person)
    {
        var head = person.Feet + Vector3.UnitY * (Villager.Height * NapDark);
        var bodies = _villagers.Where(v => !ReferenceEquals(v, person))
            .Where(v => WolfPack.FlatMetres(v.Feet, person.Feet) < 8f)
            .Select(v => (v.Feet, Villager.Height)).ToList();
        return TalkShotOn(person.Feet, head, person.Facing, Villager.Height, bodies);
    }

    /// <summary>Whether a settlement is one of those kept back.</summary>
    private static bool Kept(SettlementSite site, List<(int X, int Z)> keep) => keep.Contains((site.X, site.Z));

    /// <summary>The highest cell at one end of a span of cells (see <see cref="CellSpanScope"/>).</summary>
    private static int EndWeight(List<AssetCellData> cells, bool alongZ, int lo, int hi, bool low) =>
        new CellSpanScope { cells = cells, alongZ = alongZ, lo = lo, hi = hi }.TopAtEnd(low);

    /// <summary>An item is released when it is the library's own card, not a design kept only on
    /// the player's shelf.</summary>
    private bool IsReleased(ItemDefinition item) => _items.Find(item.Id) is not null && _playerItems.Find(item.Id) is null;

    /// <summary>A song file by name under the music folder, or the library's track of that name.</summary>
    private static string? FindSong(string song, string musicRoot, Belnozo.Audio.MusicLibrary library)
    {
        var path = Path.Combine(musicRoot, song);
        return File.Exists(path) ? path : library.Resolve(song);
    }
}
