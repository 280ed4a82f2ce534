/*
 * Runs two groups of self-checks and holds the fixtures and text helpers they share. WiringChecks
 * adds up failed Check calls: most of them read the game's own source from the folder SourceFolder
 * finds, and one drives a SalvageScreen directly. SkillChecks swaps in a known LifeSkillTuning
 * config, runs bench orders against fresh players, and puts the earlier config back in a finally
 * block. The helpers build stocked players, ready-made orders that a check can alter through an
 * Edit delegate, and substring tools for comparing positions in source text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class OnlineBenchesSelfTest
{
    /// <summary>
    /// Each Check result is added to the count, so the return value is the number of failed checks
    /// in this group.
    /// </summary>
    private static int WiringChecks()
    {
        int failures = 0;
        // When no solution folder is found this is null, and it is handed as it stands to every
        // check that reads source.
        string? source = SourceFolder();

        failures += Check("online, every press that MAKES something says the order before it banks anything: the bench's finished piece, the carpenter's CRAFT, the wright's CRAFT and the salvage box each ask OnlineBenchOrder ahead of the experience, the journal and the toast - and a lesson is asked of the server ahead of the purse",
            () => AsksTheServerAtEveryWorkshop(source));
        failures += Check("the carpenter's GIVE mints a player's own furnishing bare - NewAsset(print.Id, print.Name), a price of no one's saying - and the shared rule mints the same: the reference the parity check is made against is read out of Game.cs, not copied",
            () => MintsTheCarpentersPieceBare(source));
        failures += Check("an answer with no words is never silent: a flood is SLOW DOWN, a scene or a death NOT NOW, a piece that was not where it was said THAT IS NOT WHERE YOU LEFT IT, a bare refusal says so; the server's own words are kept as they came; a piece made adds none - and the game's answer handler says them for a bench, a salvage and a lesson",
            () => SaysEveryOutcomesWords(source));
        failures += Check("single-player is untouched by the online half: OnlineBenchOrder and OnlineLesson answer false before they do anything when the game is not online; and what the client does with the server's answer applies NOTHING locally (no experience, no item, no coin, no lesson)",
            () => LeavesTheWorkToTheServer(source));
        failures += Check("the dispatcher hands the bench messages to the bench's reader and the game takes the answers every frame; the server's bot and host speak the same ids",
            () => RoutesTheBenchMessages(source));
        failures += Check("the Gamemaker's bench buttons stay hidden online: TAKE and CLONE sit behind the Gamemaker's flag (a player at a bench has a session), SPAWN IT behind 'no session', GEN TIER is the Portal's alone, and the Portal opens online only for the Gamemaker the server has told so (as the live screen, not the editor) - and no order has a work for any of them",
            () => KeepsTheGamemakersToolsBehindTheFlag(source));
        // A live check with no source reading: it puts a sword in slot 6, confirms a salvage, and
        // watches both the outgoing order and the inventory.
        failures += Check("the salvage box names the piece by its place BEFORE the mirror lets go of it, and writes the server's word where it wrote its guess", () =>
        {
            Player smith = Smith(40, new[] { Trainings.For(ForgeWeaponKind.Sword) });
            ItemDefinition piece = Sword(new[] { (ForgeMaterial.Copper, 8), (ForgeMaterial.Iron, 4) }).ToItemDefinition();
            piece.Id = "salvage_me";
            smith.Inventory.Place(6, piece);
            return WithScratch((ItemDatabase _, Widgets widgets) =>
            {
                var screen = new SalvageScreen(widgets);
                BenchOrder? heard = null;
                bool stillThere = false;
                string told = "";
                // The inventory is read inside the callback, so stillThere records whether the
                // piece was still in slot 6 at the moment the order went out.
                screen.Report = order =>
                {
                    heard = order;
                    stillThere = smith.Inventory.IndexOf(piece) == 6;
                };
                screen.Told += line => told = line;
                // The bench session is opened before the screen is opened on the same player.
                BenchSession.Open(BenchKind.Weapon, smith);
                screen.Open(smith);
                // Confirm is non-public, so it is reached through reflection with the piece as its
                // only argument.
                typeof(SalvageScreen).GetMethod("Confirm", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(screen, new object[] { piece });

                // Passes only if all of these hold: the order is a salvage from slot 6 carrying
                // the piece's id, the piece was still in place when reported, it is gone
                // afterwards, and the told line ends in "BLOCKS BACK".
                bool ok = heard is { Work: BenchWork.Salvage, From: 6, BroughtId: "salvage_me" }
                    && stillThere
                    && smith.Inventory.IndexOf(piece) < 0
                    && told.EndsWith("BLOCKS BACK", StringComparison.Ordinal);
                // This runs before ok is acted on, so it happens whether or not the check passed,
                // and what it does is not part of ok.
                screen.Said("YOU HAVE NOT LEARNED TO SALVAGE YET");
                if (!ok)
                    return Say($"    order {heard?.Work}/{heard?.From}/{heard?.BroughtId}, piece still there when asked {stillThere}, told '{told}'");
                return true;
            });
        });
        return failures;
    }

    /// <summary>
    /// Walks up from the run directory and stops at the first directory holding a .slnx or .sln
    /// file. It does not climb any further, so if that directory has no src folder the result is
    /// null even when a higher directory has one.
    /// </summary>
    private static string? SourceFolder()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (dir.EnumerateFiles("*.slnx").Any() || dir.EnumerateFiles("*.sln").Any())
            {
                string src = Path.Combine(dir.FullName, "src");
                return Directory.Exists(src) ? src : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Holds a single check that follows Forging experience from refused, made and salvaged bench
    /// orders.
    /// </summary>
    private static int SkillChecks()
    {
        int failures = 0;
        failures += Check("FORGING LEVELS BY DOING: a piece made at the bench pays Forging what it paid the character (times the dial), once and at the moment it is made - nothing for an order refused, a piece salvaged, or a character paid nothing - and the level follows with its notice", () =>
        {
            // Swap returns the config it replaced; saved keeps that value so the finally block can
            // restore it on any exit, whether the check passes, fails or throws.
            LifeSkillConfig saved = LifeSkillTuning.Swap(new LifeSkillConfig());
            try
            {
                Player smith = Swordsmith(0);
                var told = new List<(Attribute, int)>();
                smith.SkillLevelled += (skill, level) => told.Add((skill, level));

                // A steel sword for a level-0 smith is expected to be refused. The check fails if
                // the order is done or if any Forging experience was paid.
                BenchOrder order = BenchRequests.WeaponOrder(Sword(new[] { (ForgeMaterial.Steel, 4) }).ToItemDefinition(), null, "Steel");
                Made refused = BenchRequests.Apply(smith, in order, Context);
                if (refused.Done || ForgingXpOf(smith)() != 0)
                    return Say($"    a refused order paid {ForgingXpOf(smith)()} ({refused.Line})");

                order = BenchRequests.WeaponOrder(Sword(new[] { (ForgeMaterial.Wood, 8) }).ToItemDefinition(), null, "Plank");
                Made wooden = BenchRequests.Apply(smith, in order, Context);
                if (!wooden.Done || wooden.Xp <= 0)
                    return Say("    FLOOR: the wooden sword was " + (wooden.Done ? $"paid {wooden.Xp}" : "refused (" + wooden.Line + ")"));
                // With the default config, Forging must gain exactly what the craft paid the
                // character, both through LifeSkillXp.ForCraft and as the raw number.
                if (ForgingXpOf(smith)() != LifeSkillXp.ForCraft(wooden.Xp) || ForgingXpOf(smith)() != wooden.Xp)
                    return Say($"    the craft paid the character {wooden.Xp} and Forging {ForgingXpOf(smith)()}");

                long afterWooden = ForgingXpOf(smith)();
                LifeSkillConfig plain = LifeSkillTuning.Swap(new LifeSkillConfig { ForgingScale = 3.0 });
                order = BenchRequests.WeaponOrder(Sword(new[] { (ForgeMaterial.Wood, 9) }).ToItemDefinition(), null, "Board");
                Made tripled = BenchRequests.Apply(smith, in order, Context);
                LifeSkillTuning.Swap(plain);
                // The gain is measured from afterWooden, so if the craft paid 5, Forging must have
                // risen by exactly 15.
                if (!tripled.Done || tripled.Xp <= 0 || ForgingXpOf(smith)() - afterWooden != 3 * tripled.Xp)
                    return Say($"    with the dial at three a craft that paid the character {tripled.Xp} paid Forging {ForgingXpOf(smith)() - afterWooden}");

                long beforeSalvage = ForgingXpOf(smith)();
                // Salvaging the piece just made must leave Forging experience where it was.
                order = BenchRequests.SalvageOrder(smith, tripled.Item);
                Made salvaged = BenchRequests.Apply(smith, in order, Context);
                if (ForgingXpOf(smith)() != beforeSalvage)
                    return Say($"    salvaging a piece paid Forging {ForgingXpOf(smith)() - beforeSalvage} ({salvaged.Line})");

                Player learner = Swordsmith(0);
                learner.SkillLevelled += (skill, level) => told.Add((skill, level));
                // The learner gets one point of Forging experience first, then the notice list is
                // cleared, so notices count only from the pieces made below.
                learner.Attributes.AddXp(Attribute.Forging, 1L);
                told.Clear();
                int pieces = 0;
                // Up to twelve pieces are made, stopping as soon as Forging reaches level 1. Each
                // piece uses one more wood than the last (8, 9, 10 and so on), so no two orders
                // are the same.
                for (; pieces < 12 && learner.Attributes.Forging < 1; pieces++)
                {
                    order = BenchRequests.WeaponOrder(Sword(new[] { (ForgeMaterial.Wood, 8 + pieces) }).ToItemDefinition(), null, $"P{pieces}");
                    if (!BenchRequests.Apply(learner, in order, Context).Done)
                        return Say($"    FLOOR: piece {pieces} was refused");
                }

                // Passes when Forging reached at least level 1, the first notice is (Forging, 1),
                // and the number of Forging notices equals the level reached, which means one
                // notice per level.
                if (learner.Attributes.Forging >= 1 && told.Count >= 1 && told[0] == (Attribute.Forging, 1)
                    && told.Count(t => t.Item1 == Attribute.Forging) == learner.Attributes.Forging)
                    return true;
                return Say($"    after {pieces} pieces Forging is level {learner.Attributes.Forging}, notices {string.Join(", ", told)}");
            }
            finally
            {
                LifeSkillTuning.Swap(saved);
            }
        });
        return failures;
    }

    /// <summary>
    /// Built on first use of Value, then reused for every later check in the run.
    /// </summary>
    private static readonly Lazy<HashSet<string>> GameAssets = new(() => Names(Paths.AssetDesigns));

    /// <summary>
    /// Combines the vehicle design names with the name of every VehicleKind value and the extra
    /// name "warbird".
    /// </summary>
    private static readonly Lazy<HashSet<string>> GameMachines = new(() =>
    {
        HashSet<string> names = Names(Paths.Vehicles);
        foreach (VehicleKind kind in Enum.GetValues<VehicleKind>())
            names.Add(kind.ToString());
        names.Add("warbird");
        return names;
    });

    /// <summary>
    /// Sorting the names means two types whose public instance fields match give the same string,
    /// whatever order the fields are declared in.
    /// </summary>
    internal static string FieldNames(Type type) =>
        string.Join(",", type.GetFields(BindingFlags.Instance | BindingFlags.Public).Select(f => f.Name).Order());

    /// <summary>
    /// Gives 1 when the player's Forging level is below the material's required level and 0
    /// otherwise, so a caller can sum it across materials.
    /// </summary>
    private static int TooHardFor(ForgeMaterial material, Player player) =>
        player.Attributes.Forging < ForgeMaterials.Get(material).RequiredForgingLevel ? 1 : 0;

    /// <summary>
    /// Builds the placement tuple with its flag always false and the turn set to 0 unless one is
    /// given.
    /// </summary>
    internal static (string, Vector3, bool, int) Placed(string id, Vector3 at, int turn = 0) => (id, at, false, turn);

    /// <summary>
    /// Sums the player's count of every ForgeMaterial value into one total.
    /// </summary>
    private static int MaterialTotal(Player smith) =>
        Enum.GetValues<ForgeMaterial>().Sum(smith.MaterialCount);

    /// <summary>
    /// A level-0 carpenter trained only in the first asset category and stocked with wood, stone
    /// and WoolRust.
    /// </summary>
    internal static Player StockedCarpenter()
    {
        Player carpenter = Smith(0, new[] { Trainings.ForAssets(Trainings.AssetCategories[0]) });
        Stock(carpenter, new[] { (ForgeMaterial.Wood, 40), (ForgeMaterial.Stone, 10), (ForgeMaterial.WoolRust, 4) });
        return carpenter;
    }

    /// <summary>
    /// Paints planks in rows 32 cells wide along x, moving to the next z every 32 cells; for
    /// example, cell 33 lands at x 1, z 1. It throws if the brush refuses any cell, so a blueprint
    /// is only returned when every cell was painted.
    /// </summary>
    internal static AssetBlueprint ProbeChair(int cells)
    {
        var design = new AssetDesign();
        for (int cell = 0; cell < cells; cell++)
        {
            if (!design.Paint(cell % 32, 0, cell / 32, BlockType.Plank))
                throw new InvalidOperationException($"the brush refused cell {cell}");
        }
        return design.ToBlueprint("probe-chair", "Probe Chair");
    }

    /// <summary>
    /// Trained for both car and boat. On top of the Stock call, wood is granted twice more.
    /// </summary>
    internal static Player StockedWright()
    {
        Player wright = Smith(0, new[] { Trainings.For(VehicleKind.Car), Trainings.For(VehicleKind.Boat) });
        Stock(wright, new[] { (ForgeMaterial.Iron, 20), (ForgeMaterial.Wood, 99), (ForgeMaterial.Soot, 20), (ForgeMaterial.LinenCream, 10) });
        wright.GiveMaterial(ForgeMaterial.Wood, 99);
        wright.GiveMaterial(ForgeMaterial.Wood, 99);
        return wright;
    }

    /// <summary>
    /// Uses the same id as the piece in the salvage-screen check, but a different mix of copper and
    /// iron.
    /// </summary>
    internal static ItemDefinition SalvagePiece()
    {
        ItemDefinition piece = Sword(new[] { (ForgeMaterial.Copper, 9), (ForgeMaterial.Iron, 5) }).ToItemDefinition();
        piece.Id = "salvage_me";
        return piece;
    }

    /// <summary>
    /// Starts from a weapon order with an empty name. The Edit takes the local order by ref, and
    /// that changed local is what gets returned.
    /// </summary>
    private static BenchOrder EditedWeaponOrder(Edit change, ItemDefinition good)
    {
        BenchOrder order = BenchRequests.WeaponOrder(good, null, "");
        change(ref order);
        return order;
    }

    /// <summary>
    /// Works the same way as EditedWeaponOrder, starting from an armour order for the given helm.
    /// </summary>
    private static BenchOrder EditedArmourOrder(Edit change, ItemDefinition helm)
    {
        BenchOrder order = BenchRequests.ArmourOrder(helm, null, "");
        change(ref order);
        return order;
    }

    internal static Player BasicCarpenter()
    {
        Player carpenter = Smith(0, new[] { Trainings.ForAssets(Trainings.AssetCategories[0]) });
        Stock(carpenter, new[] { (ForgeMaterial.Wood, 30), (ForgeMaterial.Stone, 10) });
        return carpenter;
    }

    /// <summary>
    /// Builds a nine-cell, 3 by 3 floor at y 0 on bench 2, all cells of kind 35. The optional edit
    /// runs after the cells are added, so it can change them too.
    /// </summary>
    private static BenchOrder StoolOrder(Edit? change = null)
    {
        var order = new BenchOrder { Work = BenchWork.Asset, Bench = 2, DesignId = "my-stool", Name = "My Stool" };
        for (int x = 0; x < 3; x++)
        {
            for (int z = 0; z < 3; z++)
                order.Cells.Add(new DraftCell { X = (sbyte)x, Y = 0, Z = (sbyte)z, Kind = 35 });
        }
        if (change != null)
            change(ref order);
        return order;
    }

    internal static Player BasicWright()
    {
        Player wright = Smith(0, new[] { Trainings.For(VehicleKind.Car) });
        Stock(wright, new[] { (ForgeMaterial.Iron, 20), (ForgeMaterial.Wood, 20) });
        return wright;
    }

    /// <summary>
    /// Builds six cells of kind 53 in a single row along x, on bench 3 with shape 0, and then
    /// applies the optional edit.
    /// </summary>
    private static BenchOrder CarOrder(Edit? change = null)
    {
        var order = new BenchOrder { Work = BenchWork.Machine, Bench = 3, DesignId = "my-car", Name = "My Car", Shape = 0 };
        for (int x = 0; x < 6; x++)
            order.Cells.Add(new DraftCell { X = (sbyte)x, Y = 0, Z = 0, Kind = 53 });
        if (change != null)
            change(ref order);
        return order;
    }

    /// <summary>
    /// A rare sword with a fixed id and name.
    /// </summary>
    internal static ItemDefinition CarriedSword()
    {
        ItemDefinition sword = Sword(new[] { (ForgeMaterial.Copper, 8) }).ToItemDefinition();
        sword.Id = "carried_sword";
        sword.Name = "Old Faithful";
        sword.Rarity = Rarity.Rare;
        return sword;
    }

    /// <summary>
    /// A sword with the quest flag set, and its own id and name.
    /// </summary>
    internal static ItemDefinition StorySword()
    {
        ItemDefinition sword = Sword(new[] { (ForgeMaterial.Copper, 8) }).ToItemDefinition();
        sword.Id = "story_sword";
        sword.Name = "Wren's Gift";
        sword.Quest = true;
        return sword;
    }

    /// <summary>
    /// The result starts at the first match of from and includes it, and runs up to but not
    /// including the first match of to after it. For example, Between("a{b}c", "{", "}") gives
    /// "{b". If either marker is missing, it returns an empty string.
    /// </summary>
    internal static string Between(string text, string from, string to)
    {
        int start = text.IndexOf(from, StringComparison.Ordinal);
        int end = start < 0 ? -1 : text.IndexOf(to, start + from.Length, StringComparison.Ordinal);
        if (start >= 0 && end >= 0)
            return text.Substring(start, end - start);
        return "";
    }

    /// <summary>
    /// Only first occurrences are compared. A missing marker, or first appearing after then, adds
    /// one line to missing. When both start at the same index, nothing is added.
    /// </summary>
    private static void ExpectBefore(string where, string text, string first, string then, List<string> missing)
    {
        int firstAt = text.IndexOf(first, StringComparison.Ordinal);
        int thenAt = text.IndexOf(then, StringComparison.Ordinal);
        if (firstAt < 0 || thenAt < 0 || firstAt > thenAt)
            missing.Add($"{where}: '{first}' does not come before '{then}'");
    }

    /// <summary>
    /// Groups a made item with its experience, its line and a list of material triples, so a check
    /// can return all four together.
    /// </summary>
    private sealed record Pressed(ItemDefinition Item, int Xp, string Line, List<(ForgeMaterial, int, int)> Spent);
}
