using System;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private static ItemDefinition ForgedSword(string id = "test_sword")
    {
        var forge = new ForgeDesign(ForgeWeaponKind.Sword);
        Fill(forge, ForgeMaterial.Wood, 14);
        var sword = forge.ToItemDefinition();
        sword.Id = id;
        sword.Name = "Test Sword";
        return sword;
    }

    private static ItemDefinition BurningSword()
    {
        var sword = ForgedSword("test_ember");
        sword.Name = "Test Ember";
        var burn = EffectRegistry.CreateDefault(EffectRegistry.Find("burn"));
        burn.Params["dps"] = 9f;
        burn.Params["duration"] = 4f;
        sword.Effects.Add(burn);
        return sword;
    }

    /// <summary>
    /// One sample of every kind of thing an inventory slot can name.
    /// </summary>
    private static ItemDefinition? SampleOf(ItemCategory category)
    {
        // Categories without a sample return null, so callers must skip them rather than fail.
        return category switch
        {
            ItemCategory.Weapon => ForgedSword("sample_weapon"),
            ItemCategory.Tool => Tackle.Mint().First(i => i.Id == "fishing_pole"),
            ItemCategory.Armour => Armour("sample_armour", EquipSlot.Head),
            ItemCategory.Ammo => ItemDefinition.NewAmmo(AmmoKind.Arrow),
            ItemCategory.Vehicle => ItemDefinition.NewVehicle(VehicleKind.Car),
            ItemCategory.Asset => ItemDefinition.NewAsset("sample_chair", "Chair", 0),
            ItemCategory.Material => ItemDefinition.NewMaterial(ForgeMaterial.Iron),
            ItemCategory.Food => Larder.Mint([new MobBlueprint
            {
                Id = "sample_wolf",
                Name = "Sample Wolf",
                HeightMetres = 1f,
                Cells = [new MobCellData { X = 30, Y = 10, S = 5, Material = MobMaterial.Fur }],
            }]).First(),
            _ => null,
        };
    }

    /// <summary>Whether `item` is found in exactly `expected` places on the
    /// player; a miss is reported with the places it was found in.</summary>
    private static bool Homes(Player player, ItemDefinition item, int expected, string after)
    {
        var found = player.HomesOf(item);
        if (found.Count == expected)
        {
            return true;
        }
        Console.WriteLine($"    {after}, {item.Name} is in {found.Count} place(s) "
            + $"(expected {expected}): {(found.Count == 0 ? "nowhere" : string.Join(", ", found))}");
        return false;
    }

    /// <summary>A player holding `sword` in the main hand out of the first bar
    /// cell, or null when that setup fails.</summary>
    private static Player? HoldingFromTheBar(ItemDefinition sword)
    {
        var player = new Player();
        // Bar cells are addressed through ReserveIndex, not as plain bag square numbers like 3.
        if (!player.Inventory.Place(Inventory.ReserveIndex(0), sword))
        {
            return null;
        }
        if (!player.EquipFromInventory(sword))
        {
            return null;
        }
        // Still where it was, and now read by the hand as well.
        if (player.Inventory.At(Inventory.ReserveIndex(0)) != sword)
        {
            return null;
        }
        if (player.Equipment.MainHand != sword)
        {
            return null;
        }
        return player;
    }

    /// <summary>A player keeping `sword` in the named way, with the number of
    /// places it is expected in; null when the setup fails or the state is
    /// unknown.</summary>
    private static (Player Player, int Held)? Keeping(string state, ItemDefinition sword)
    {
        var player = new Player();
        switch (state)
        {
            case "held out of a bar cell":
                if (HoldingFromTheBar(sword) is not { } bar)
                {
                    return null;
                }
                // A bar cell keeps its item while the hand reads it too, so the sword is counted
                // in two places.
                return (bar, 2);
            case "held out of a bag square":
                if (!player.Inventory.Place(3, sword)
                    || !player.EquipFromInventory(sword))
                {
                    return null;
                }
                // Equipping from a bag square moves the item out of the bag, leaving the hand as
                // its only place.
                if (player.Inventory.Contains(sword))
                {
                    return null;
                }
                if (player.Equipment.MainHand != sword)
                {
                    return null;
                }
                return (player, 1);
            case "left in a plain bag square":
                if (!player.Inventory.Place(3, sword))
                {
                    return null;
                }
                return (player, 1);
            case "left in a bar cell":
                if (!player.Inventory.Place(Inventory.ReserveIndex(2), sword))
                {
                    return null;
                }
                return (player, 1);
            default:
                return null;
        }
    }

    /// <summary>The `src` folder beside the nearest solution file (`.slnx` or
    /// `.sln`) at or above the build output; `null` when there is none.</summary>
    private static string? SourceTree()
    {
        // Climbs from the build output folder to the file-system root, stopping at the first
        // folder holding a solution file.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            if (!dir.EnumerateFiles("*.slnx").Any() && !dir.EnumerateFiles("*.sln").Any())
            {
                continue;
            }
            var src = Path.Combine(dir.FullName, "src");
            // The first solution folder decides the answer: if it has no `src`, folders further up
            // are not searched.
            return Directory.Exists(src) ? src : null;
        }
        return null;
    }

    /// <summary>The name of the nearest method declared at column 4 at or above
    /// line `at`, or "(no method)" when there is none.</summary>
    private static string MemberAround(string[] lines, int at)
    {
        // Walks upward from `at` toward the start of the file, so the first declaration found is
        // the innermost candidate above the line; `at` must be a valid index into `lines`.
        for (var i = at; i >= 0; i--)
        {
            // Keeps only lines indented by exactly four spaces with a non-space fifth character,
            // i.e. member-level declarations of a type inside a file-scoped namespace; deeper
            // statements are skipped.
            if (lines[i] is not { Length: >= 6 } line
                || !line.StartsWith("    ", StringComparison.Ordinal)
                || line[4] == ' ')
            {
                continue;
            }
            var member = line.Trim();
            // Comments and attributes at member depth carry no method name and would otherwise be
            // matched on a parenthesis they contain.
            if (member.StartsWith("//", StringComparison.Ordinal)
                || member.StartsWith("[", StringComparison.Ordinal))
            {
                continue;
            }
            // A member line ending in ';' above `at` is a field or expression-free declaration
            // that has already ended, so it cannot enclose `at`; the line at `at` itself is still
            // read.
            if (i != at && member.EndsWith(";", StringComparison.Ordinal))
            {
                continue;
            }
            // Takes the first '(' directly preceded by an identifier character, so `Homes(Player
            // ...)` yields "Homes" while a cast or tuple opening after a space is passed over.
            for (var open = member.IndexOf('('); open > 0; open = member.IndexOf('(', open + 1))
            {
                var before = member[open - 1];
                if (!char.IsLetterOrDigit(before) && before != '_')
                {
                    continue;
                }
                var start = open;
                // Steps back over identifier characters only, so generic or qualified names stop
                // at '<' or '.', returning the last identifier before the parenthesis.
                while (start > 0 && (char.IsLetterOrDigit(member[start - 1]) || member[start - 1] == '_'))
                {
                    start--;
                }
                return member[start..open];
            }
        }
        return "(no method)";
    }
}
