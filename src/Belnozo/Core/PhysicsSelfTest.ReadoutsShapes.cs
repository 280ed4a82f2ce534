using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>The name the player's item list gives an id, or null when it has none.</summary>
    internal static string? GoodsName(string id)
    {
        var goods = new Belnozo.Items.ItemDatabase(Paths.PlayerItems, false);
        goods.Load();
        return goods.Find(id)?.Name;
    }

    /// <summary>
    /// Lays wood across the front face of an armour's first layer, row by row, until
    /// <paramref name="wanted"/> cells took it or the face runs out. Returns how many did.
    /// </summary>
    internal static int PaintFront(Belnozo.Items.ArmourForgeDesign design, int wanted)
    {
        var box = design.LayerBox(0);
        var placed = 0;
        // Row and column bounds are inclusive, so a box from 2 to 5 gives four rows; both loops
        // stop as soon as the wanted count is met.
        for (var row = 0; row <= box.Item4 - box.Item3 && placed < wanted; row++)
        {
            for (var column = 0; column <= box.Item2 - box.Item1 && placed < wanted; column++)
            {
                var (x, y, z) = design.FaceCell(Belnozo.Items.ArmourFace.Front, 0, column, row);
                // Only cells that accept the wood count, so the result can fall short of wanted
                // even before the face runs out.
                if (design.TryPlace(x, y, z, Belnozo.Items.ForgeMaterial.Wood)) placed++;
            }
        }
        return placed;
    }

    /// <summary>Whether a box overlaps a placed piece by more than a sliver along both axes.</summary>
    static bool Overlaps(float ax0, float ax1, float az0, float az1, FurnishedPiece o)
    {
        // The 0.05 margin on every edge lets boxes that merely touch or share a float-rounded edge
        // count as apart.
        return ax0 < o.X1 - 0.05f && o.X0 < ax1 - 0.05f && az0 < o.Z1 - 0.05f && o.Z0 < az1 - 0.05f;
    }

    /// <summary>The strip in front of a piece that has to stay clear to reach it.</summary>
    static (float X0, float X1, float Z0, float Z1) FrontClearance(FurnishedPiece it)
    {
        // The strip lies opposite the piece's back, so the back offset for its rotation is negated
        // to point the way the piece faces.
        var dx = -FurnitureBack[it.Rot, 0];
        var dz = -FurnitureBack[it.Rot, 1];
        // With no z component the piece faces along x, so the strip runs 1.5 out from the facing x
        // edge and widens 0.25 each way in z; otherwise the same holds with the axes swapped.
        if (dz == 0)
            return (dx > 0 ? it.X1 : it.X0 - 1.5f, dx > 0 ? it.X1 + 1.5f : it.X0, it.Z0 - 0.25f, it.Z1 + 0.25f);
        return (it.X0 - 0.25f, it.X1 + 0.25f, dz > 0 ? it.Z1 : it.Z0 - 1.5f, dz > 0 ? it.Z1 + 1.5f : it.Z0);
    }

    /// <summary>The sounds played, each with its volume, or "nothing".</summary>
    internal static string SoundsSaid(List<(string, float)> sounds)
    {
        if (sounds.Count != 0)
            return string.Join(", ", sounds.Select(s => $"{s.Item1} at {s.Item2:0.##}"));
        return "nothing";
    }

    /// <summary>The words shown, or "nothing".</summary>
    internal static string WordsSaid(List<string> words)
    {
        if (words.Count != 0)
            return string.Join(" / ", words);
        return "nothing";
    }

    /// <summary>Each material with how many times it comes up, in material order.</summary>
    internal static string MaterialCounts(IEnumerable<Belnozo.Items.ForgeMaterial> m)
    {
        // Grouping then ordering by the enum value gives one fixed text for the same multiset
        // whatever order the materials came in.
        return string.Join(",", m.GroupBy(x => x).OrderBy(g => g.Key).Select(g => $"{g.Key}x{g.Count()}"));
    }

    /// <summary>Lays embers with flames over them on the blueprint's inside.</summary>
    internal static void AddHearth(Belnozo.Items.BuildingBlueprint print)
    {
        // The hearth fills x and z from 14 up to WallRise inclusive, with embers at height 1 and
        // flames directly above at height 2.
        for (var z = 14; z <= WallRise; z++)
        {
            for (var x = 14; x <= WallRise; x++)
            {
                print.Interior.Add(new Belnozo.Items.BuildingExtraCell { X = x, Y = 1, Z = z, Block = BlockType.Ember });
                print.Interior.Add(new Belnozo.Items.BuildingExtraCell { X = x, Y = 2, Z = z, Block = BlockType.Flame });
            }
        }
    }

    /// <summary>The distinct asset ids of the blueprint's furniture.</summary>
    internal static string FurnitureIds(Belnozo.Items.BuildingBlueprint print)
    {
        return string.Join(", ", print.Furniture.Select(f => f.AssetId).Distinct());
    }

    /// <summary>The chunk a voxel coordinate falls in, rounding down for negatives.</summary>
    internal static int ChunkOf(int v)
    {
        if (v < 0)
            return (v + 1) / 32 - 1;
        return v / 32;
    }

    /// <summary>A loot table with one rarity pinned and two left to roll.</summary>
    internal static List<Belnozo.Items.LootEntry> RolledLoot() =>
    [
        new Belnozo.Items.LootEntry { ItemId = "rolled:axe", Chance = 10f, Rarity = Belnozo.Items.Rarity.Uncommon },
        new Belnozo.Items.LootEntry { ItemId = "rolled", Chance = 50f },
        new Belnozo.Items.LootEntry { ItemId = "iron_sword", Chance = 25f },
    ];

    /// <summary>Whether a loot table still holds the pinned rarity and only that one.</summary>
    internal static bool RaritiesKept(List<Belnozo.Items.LootEntry> loot)
    {
        // A null or resized table fails outright, before any entry's rarity is read.
        return loot != null && loot.Count == 3
            && loot[0].Rarity == Belnozo.Items.Rarity.Uncommon
            && !loot[1].Rarity.HasValue
            && !loot[2].Rarity.HasValue;
    }

    /// <summary>The middle of a piece of text on screen.</summary>
    internal static Vector2 Middle(Written w)
    {
        return new Vector2(w.X + (w.Right - w.X) * 0.5f, w.Y + (w.Bottom - w.Y) * 0.5f);
    }

    /// <summary>The chevron written on the same row as a label, if there is one.</summary>
    internal static Written? ChevronBeside(List<Written> said, Written of, string chevron)
    {
        return said
            .Where(w => w.Text == chevron && MathF.Abs(Middle(w).Y - Middle(of).Y) < 6f)
            .Select(w => (Written?)w)
            .FirstOrDefault();
    }

    internal static Vector2 LabelMiddle(Written w)
    {
        return RarityMiddle(w);
    }

    internal static bool OnRow(Written w, Written label)
    {
        return RarityOnRow(w, label);
    }

    /// <summary>
    /// How much further a sheep stands from the player after <paramref name="seconds"/>,
    /// once it has settled, whether or not it was struck first.
    /// </summary>
    internal static float SheepDrift(bool struck, float seconds)
    {
        var ground = new FlatGround();
        var player = new Dummy { Position = new Vector3(0f, 64f, 0f) };
        // The seeded Random keeps the sheep's wandering the same on every run, so drift
        // comparisons between struck and unstruck stay repeatable.
        var sheep = new Mob(MobKind.Sheep, new Vector3(MobKind.Sheep.AggroRange * 0.5f, 64f, 0f), 1, new Random(3));
        // The sheep first runs 1.5 seconds of 60 Hz ticks so its spawn motion settles before the
        // distance baseline is taken.
        for (var t = 0f; t < 1.5f; t += 1f / 60f)
            sheep.Update(ground, 1f / 60f, player, true);
        if (struck)
            sheep.ApplyDamage(1f, Vector3.Zero, null);
        // Distance is measured after the optional hit, so the result counts only the drift that
        // follows it.
        var before = Vector3.Distance(sheep.Position, player.Position);
        for (var t = 0f; t < seconds; t += 1f / 60f)
            sheep.Update(ground, 1f / 60f, player, true);
        return Vector3.Distance(sheep.Position, player.Position) - before;
    }

    /// <summary>Whether a wolf chasing the player gets up a ledge of the given height.</summary>
    internal static bool WolfClimbs(int ledgeHeight)
    {
        var terrain = new TestTerrain(20, ledgeHeight);
        // The wolf starts at x 14, six blocks short of the ledge at x 20, with the player far
        // beyond it on top so the chase runs straight at the step.
        var wolf = new Mob(MobKind.Wolf, new Vector3(14f, 41f, 0f), 1, new Random(7));
        var player = new Dummy { Position = new Vector3(60f, 41f + ledgeHeight, 0f) };
        for (var t = 0f; t < 6f; t += 1f / 60f)
            wolf.Update(terrain, 1f / 60f, player, true);
        // Passing means the feet reached the ledge column at x 20 and stand within one block of
        // its top, not just that the wolf moved forward.
        return wolf.Feet.X >= 20f && Near(wolf.Feet.Y, 41f + ledgeHeight, 1f);
    }

    /// <summary>The same climb, with the wolf's hop allowed or not.</summary>
    internal static bool WolfClimbs(int ledgeHeight, bool noHop)
    {
        var terrain = new TestTerrain(20, ledgeHeight);
        var wolf = new Mob(MobKind.Wolf, new Vector3(14f, 41f, 0f), 1, new Random(7)) { NoHop = noHop };
        var player = new Dummy { Position = new Vector3(60f, 41f + ledgeHeight, 0f) };
        for (var t = 0f; t < 6f; t += 1f / 60f)
            wolf.Update(terrain, 1f / 60f, player, true);
        return wolf.Feet.X >= 20f && Near(wolf.Feet.Y, 41f + ledgeHeight, 1f);
    }

    /// <summary>Flat ground with a wall at x 20, up to course 46, left open from z 9 to 11.</summary>
    internal static BlockType WallWithGap(int x, int y, int z)
    {
        if (y < 0)
            return BlockType.Air;
        if (y <= GroundY)
            return BlockType.Stone;
        // The wall stands only at x 20, reaching course 46, and the z range 9 to 11 stays open as
        // the gap.
        if (x == 20 && z is not (>= 9 and <= 11) && y <= 46)
            return BlockType.Stone;
        return BlockType.Air;
    }

    /// <summary>Ground that rises one course every two columns from x 10, six courses at most.</summary>
    internal static BlockType Ramp(int x, int y, int z)
    {
        if (y < 0)
            return BlockType.Air;
        // Each two columns past x 10 add one course, clamped to 0..6: x 9 stays at GroundY, x 13
        // is GroundY+1, and x 22 onward is capped at GroundY+6.
        var top = GroundY + Math.Clamp((x - 10) / 2, 0, 6);
        if (y > top)
            return BlockType.Air;
        return BlockType.Stone;
    }

    internal static BlockType Solid(int height)
    {
        return BlockType.Stone;
    }

    internal static BlockType SolidStep(int rise)
    {
        return BlockType.Stone;
    }
}
