/*
 * Self-test checks for the shared benches, plus the helpers they share. Run adds up the failure
 * counts of each check group. Check runs one test, turns a thrown exception into a failure and
 * prints pass or FAIL. The helpers build stocked players, draw sword and helm designs cell by
 * cell, and flatten holdings and items into sorted strings so two runs can be compared as text.
 * The single-player paths open a BenchSession, craft through the real screen inside a temporary
 * item folder, then hand over materials and award experience; WithScratch closes the session and
 * restores Paths.PlayerItemsOverride whatever happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Belnozo.Items;
using Belnozo.Rendering;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>Shared-bench checks: the wire contract any client needs, and one sitting scored against
/// the same sitting on the machines one player owns, so the two cannot drift apart silently.</summary>
public static partial class OnlineBenchesSelfTest
{
    // When the wire is heard most often is off here, the office-rush test proves nothing about the
    // traffic a real minute makes; this is computed the way the test builds it, and pinned to the
    // decoder's own report so a codec change cannot quietly thin the estimate.
    private const int BenchRequestsHeardMost = 4 * 5 * 13;

    /// <summary>
    /// The total is the number of failed checks, so zero means every group passed.
    /// </summary>
    public static int Run() =>
        WireChecks() + SameRuleChecks() + RefusalChecks() + ModifyChecks() + SessionChecks()
        + WiringChecks() + PointsChecks() + PointsWiringChecks() + SkillChecks();

    /// <summary>A piece reworked order after order: what the bench took is what the piece remembers, and salvage never comes out ahead.</summary>
    private static int ModifyChecks() =>
        Check("A CHAIN OF REWORKS STAYS BEHIND: nine chains of orders, each a few metals more, record every material the bench took and salvage gives back at most half; the record survives a clone and a save, and a piece with no record is taken to have cost its drawing",
            ChainsOfOrdersStayBehind);

    /// <summary>
    /// Always returns false, so a failing test can print its reason and fail in one return
    /// statement.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Returns 1 for a failure and 0 for a pass, which is what lets Run add the groups up. An
    /// exception is printed on its own line just above that check's FAIL line.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}");
            ok = false;
        }

        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    // What a receiver reads, without standing up a connection to read it from; the kind byte goes
    // first on every message, exactly as the pump tells them apart.
    private static T Reread<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read)
    {
        NetDataWriter writer = new();
        write(writer);
        // The reader is built over the writer, so it reads back exactly the bytes that were just
        // written.
        NetDataReader reader = new(writer);
        // Throws the kind byte away so the read delegate starts on the payload. If a write left
        // the kind byte out, every field would be read one byte early.
        reader.GetByte();
        return read(reader);
    }

    private static HashSet<string> Names(string folder)
    {
        // A missing folder gives an empty set rather than letting EnumerateFiles throw.
        if (!Directory.Exists(folder))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Names lose their .json extension and are compared without regard to case, so two files
        // whose names differ only in case count once.
        return new HashSet<string>(
            Directory.EnumerateFiles(folder, "*.json").Select(Path.GetFileNameWithoutExtension)!,
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each read of this property builds a new context.
    /// </summary>
    private static BenchContext Context => new()
    {
        Rules = PlayXpRules.Default,
        IsGamesAsset = id => GameAssets.Value.Contains(id),
        IsGamesMachine = id => GameMachines.Value.Contains(id),
    };

    /// <summary>
    /// Ground is given an action that does nothing, so whatever it is called with is dropped.
    /// </summary>
    private static Player Smith(int forging, params string[] taught)
    {
        Player player = new();
        player.Attributes.Forging = forging;
        foreach (string trained in taught)
        {
            player.Learn(trained);
        }

        player.Ground = _ => { };
        return player;
    }

    private static void Stock(Player player, params (ForgeMaterial Material, int Amount)[] materials)
    {
        foreach ((ForgeMaterial material, int amount) in materials)
        {
            player.GiveMaterial(material, amount);
        }
    }

    private static Player Swordsmith(int forging = 50)
    {
        Player player = Smith(forging, Trainings.For(ForgeWeaponKind.Sword));
        Stock(player,
            (ForgeMaterial.Wood, 60), (ForgeMaterial.Copper, 40),
            (ForgeMaterial.Iron, 30), (ForgeMaterial.Steel, 10));
        return player;
    }

    private static Player Armourer(int forging = 50)
    {
        Player player = Smith(forging, Trainings.For(ArmourPieceKind.Helmet));
        Stock(player,
            (ForgeMaterial.Wood, 30), (ForgeMaterial.Leather, 60),
            (ForgeMaterial.Steel, 40), (ForgeMaterial.Iron, 30));
        return player;
    }

    private static ForgeDesign Sword(params (ForgeMaterial Material, int Amount)[] blade)
    {
        ForgeDesign design = new(ForgeWeaponKind.Sword);
        DrawBlade(design, blade);
        return design;
    }

    private static void DrawBlade(
        ForgeDesign design,
        params (ForgeMaterial Material, int Amount)[] blade)
    {
        // Fills the handle from row 0 down the core column with wood in the middle layer. It stops
        // at the first cell that is not a handle cell, even if handle cells come again further
        // down.
        int axis = design.CoreColumn;
        for (int y = 0; y < design.Height && design.IsHandleCell(axis, y); y++)
        {
            design.TryPlace(axis, y, ForgeLayer.Middle, ForgeMaterial.Wood);
        }

        // Five columns taken in this order: the axis, one to the right, one to the left, two to
        // the right, two to the left.
        int[] offsets = { 0, 1, -1, 2, -2 };
        foreach ((ForgeMaterial material, int count) in blade)
        {
            int filled = 0;
            // Each material fills the middle layer first, then the back, then the front, going row
            // by row across the five columns. If there are too few cells it accepts, the material
            // falls short without any error. Example: if every placement succeeds, a count of 7
            // fills all five columns of the first blade row, then the axis and the column to its
            // right in the next row.
            for (int layer = 0; layer < 3 && filled < count; layer++)
            {
                for (int y = 0; y < design.Height && filled < count; y++)
                {
                    foreach (int offset in offsets)
                    {
                        int x = axis + offset;
                        // Stops partway through a row as soon as the count is reached.
                        if (filled >= count)
                        {
                            break;
                        }

                        if (design.InBounds(x, y) && !design.IsHandleCell(x, y)
                            && design.TryPlace(
                                x,
                                y,
                                layer == 0 ? ForgeLayer.Middle
                                : layer == 1 ? ForgeLayer.Back
                                : ForgeLayer.Front,
                                material))
                        {
                            filled++;
                        }
                    }
                }
            }
        }
    }

    private static ArmourForgeDesign Helm(params (ForgeMaterial Material, int Amount)[] plan)
    {
        ArmourForgeDesign design = new(ArmourPieceKind.Helmet);
        (int minX, int maxX, int minY, int maxY, int _, int _) = design.LayerBox(0);
        int x = 0, y = 0;
        foreach ((ForgeMaterial material, int count) in plan)
        {
            // index only goes up when a placement succeeds, and the loop ends once y runs past the
            // box, so a plan too large for the face is cut short. x and y are not reset between
            // materials, so each material carries on from where the previous one stopped.
            for (int index = 0; index < count && y <= maxY - minY;)
            {
                (int cellX, int cellY, int cellZ) = design.FaceCell(ArmourFace.Front, 0, x, y);
                // x moves on before TryPlace is called, so a rejected cell is skipped rather than
                // tried again. Example: with maxX-minX of 3, x runs 0, 1, 2, 3 and then wraps to 0
                // on the next row.
                if (++x > maxX - minX)
                {
                    x = 0;
                    y++;
                }

                if (design.TryPlace(cellX, cellY, cellZ, material))
                {
                    index++;
                }
            }
        }

        return design;
    }

    /// <summary>
    /// Materials appear in enum order and only when the count is positive. Items and trainings are
    /// sorted by ordinal name. Two players with the same holdings therefore give the same string,
    /// whatever order they got them in.
    /// </summary>
    private static string Holdings(Player player)
    {
        StringBuilder text = new();
        foreach (ForgeMaterial material in Enum.GetValues<ForgeMaterial>())
        {
            int count = player.MaterialCount(material);
            if (count > 0)
            {
                text.Append($"{material}={count};");
            }
        }

        text.Append('|');
        foreach (ItemDefinition item in player.CarriedAndWorn(i => i.Category != ItemCategory.Material)
                     .OrderBy(i => i.Name, StringComparer.Ordinal))
        {
            text.Append($"{item.Name}/{item.Category};");
        }

        text.Append($"|coins {player.Coins}|level {player.Level}|xp {player.Experience}|trained "
                    + string.Join(",", player.Trained.OrderBy(t => t, StringComparer.Ordinal)));
        return text.ToString();
    }

    /// <summary>
    /// Stats use the "R" format, so even tiny float differences show up. Cells and paid entries are
    /// sorted. A null Paid prints "-", while an empty one prints nothing, so the two stay
    /// distinguishable.
    /// </summary>
    private static string Describe(ItemDefinition item)
    {
        StringBuilder text = new($"{item.Name}|{item.Category}|{item.Slot}");
        foreach (StatKind stat in new[]
                 {
                     StatKind.Damage, StatKind.Durability, StatKind.Weight, StatKind.AttackSpeed,
                     StatKind.Armour,
                 })
        {
            text.Append($"|{stat}={item.Stat(stat):R}");
        }

        text.Append($"|price={item.Price}|{item.Rarity}|{item.Visual.Primary}");
        text.Append("|paid=" + (item.Paid == null
            ? "-"
            : string.Join(",", item.Paid.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}:{kv.Value}"))));
        if (item.Forge is { } weapon)
        {
            text.Append($"|W{weapon.Kind}:{weapon.StringTrim}:"
                + string.Join(";", weapon.Cells.OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => (int)c.Layer)
                    .Select(c => $"{c.X},{c.Y},{c.Layer},{c.Material}")));
        }

        if (item.ArmourForge is { } armour)
        {
            text.Append($"|A{armour.Kind}:"
                + string.Join(";", armour.Cells.OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z).ThenBy(c => (int)c.Side)
                    .Select(c => $"{c.X},{c.Y},{c.Z},{c.Side},{c.Material}")));
        }

        return text.ToString();
    }

    // PlayerItemsOverride sits the loose files in a scratch shelf that goes when the check does,
    // and the session ledger with it.
    private static T WithScratch<T>(Func<ItemDatabase, Widgets, T> run)
    {
        // A GUID in "N" form gives each call its own folder, so checks never share files.
        string scratch = Path.Combine(
            Path.GetTempPath(), "belnozo_onlinebench_" + Guid.NewGuid().ToString("N"));
        // The previous override is kept so the finally block can put it back.
        string owner = Paths.PlayerItemsOverride;
        try
        {
            Paths.PlayerItemsOverride = Path.Combine(scratch, "shelf");
            return run(new ItemDatabase(Path.Combine(scratch, "library"), false), new Widgets(new UiRenderer()));
        }
        finally
        {
            // Runs even if run throws: the session is closed first, then the path is restored.
            // Errors from deleting the folder are swallowed so cleanup cannot hide the test's own
            // result or exception.
            BenchSession.Close();
            Paths.PlayerItemsOverride = owner;
            try
            {
                Directory.Delete(scratch, true);
            }
            catch
            {
            }
        }
    }

    // ------------------------------------------------------------------ hand-over pressing

    // World.HandOverBenchMaterials and PressOrStampBenchItem, the same calls in the same order,
    // with the words those ask for set to the side.
    private static Pressed SinglePlayerHandOver(Player player, ItemDefinition made)
    {
        // Read before HandOver, so the experience below uses the ledger's flag as it was before
        // the hand-over.
        bool brought = BenchSession.Ledger.Brought;
        List<(ForgeMaterial, int, int)>? handed = BenchSession.HandOver(player, made);
        if (handed == null)
        {
            // A null hand-over ends the craft here; the caller gets null even though the declared
            // type does not allow it.
            return null!;
        }

        string bill = BenchRequests.BillText(handed);
        // Experience is worked out from the default rules, the made item, the first element of
        // each handed line, the brought flag and a final 0.
        int pressed = PlayXp.ForCraft(
            PlayXpRules.Default,
            made,
            handed.Select(line => line.Item1),
            brought,
            0);
        player.GainExperience(pressed);
        return new Pressed(made, pressed, BenchRequests.Line(made, bill, pressed), handed);
    }

    // ForgeScreen.Craft on a complete blade short only of the temper, taken through Open.
    private static Pressed SinglePlayerWeapon(Player player, Action<ForgeDesign> draw)
    {
        return WithScratch(
            (library, widgets) =>
            {
                // The weapon session is opened for this player before the screen is built.
                BenchSession.Open(BenchKind.Weapon, player);
                ForgeScreen screen = new(widgets, library);
                ItemDefinition? made = null;
                // The handler records the crafted item; made stays null if the craft never
                // completes.
                screen.ForgeCompleted += (item, _) => made = item;
                screen.ReloadMine();
                screen.StartDesignForChecks(ForgeWeaponKind.Sword);
                draw(screen.DesignForChecks);
                // Every filled cell's material is tallied into the session before the craft, so
                // the hand-over sees what was drawn.
                BenchSession.Tally(screen.DesignForChecks.FilledCells().Select(c => c.Material));
                screen.CraftForChecks();
                return made == null ? null! : SinglePlayerHandOver(player, made);
            });
    }

    // ArmourForgeScreen.Craft on a complete helm, taken through Open.
    private static Pressed SinglePlayerArmour(Player player, Action<ArmourForgeDesign> draw)
    {
        return WithScratch(
            (library, widgets) =>
            {
                // Same order as the weapon path: open the armour session, build the screen, draw,
                // tally, craft.
                BenchSession.Open(BenchKind.Armour, player);
                ArmourForgeScreen screen = new(widgets, library);
                ItemDefinition? made = null;
                screen.ForgeCompleted += (item, _) => made = item;
                screen.ReloadMine();
                screen.StartDesignForChecks(ArmourPieceKind.Helmet);
                draw(screen.DesignForChecks);
                // The same tally, read from the armour cell's lower-case material field.
                BenchSession.Tally(screen.DesignForChecks.FilledCells().Select(c => c.material));
                screen.CraftForChecks();
                // Null if the helm was never completed or the hand-over was refused.
                return made == null ? null! : SinglePlayerHandOver(player, made);
            });
    }
}
