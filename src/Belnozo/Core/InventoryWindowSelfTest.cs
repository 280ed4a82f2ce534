/*
 * Drives the bag window through BagRig, which draws frames and turns pointer paths into presses
 * and drags, on the bag the shots fill. Each check takes a fresh rig from Filled, acts through
 * screen points taken from the drawn squares, then reads the player's squares directly. Bag
 * invariants are checked after each change. The window is also measured on four canvas sizes so no
 * square of the bag or the bar falls outside it.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;

namespace Belnozo.Core;

/// <summary>
/// The bag window, through its own harness (<see cref="BagRig"/>: the widget tree, the screen's
/// pointer routing) and the shots' filled bag: a drag within the bag moves the thing, a drag onto
/// the bar stores it, a drag out of the window drops it, a press that never moved moves nothing,
/// and every square of the bag stands inside the window at every canvas.
/// </summary>
public static class InventoryWindowSelfTest
{
    /// <summary>
    /// The heading under which the caller prints this group of checks.
    /// </summary>
    public const string Section = "Bag window";

    /// <summary>The smallest window, the reference frame, an ultrawide and a tall 4:3.</summary>
    private static readonly (int Width, int Height)[] Canvases = [(1280, 720), (1920, 1080), (2580, 1080), (1920, 1440)];

    public static int Run()
    {
        // Counts failed checks. Each check adds at most one, however many of its conditions break.
        var failures = 0;
        failures += Check("A DRAG IN THE BAG MOVES THE THING: the axe dragged onto the empty square is there and gone from its own, the move is reported once, and the bag is whole", Rearrange);
        failures += Check("A DRAG ONTO THE BAR STORES IT: the iron stack dragged onto a bar square is held there, what the square held stays in the bag, nothing is lost, and the bag is whole", Store);
        failures += Check("A DRAG OUT OF THE WINDOW DROPS IT, A PRESS THAT NEVER MOVED MOVES NOTHING: the drop is asked of the game for that thing; a click on a square leaves every square as it was and reports nothing", DropAndClick);
        failures += Check("EVERY SQUARE INSIDE THE WINDOW: on the smallest window, the reference frame, an ultrawide and a tall 4:3, each square of the bag shown stands inside the window, and the bar's squares too", Squares);
        return failures;
    }

    /// <summary>
    /// Always returns false, so a failing check can print its reason and return in one step.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // An exception fails only its own check. Its type and message are printed first, and the
        // remaining checks still run.
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>The shots' filled bag (the axe in square 8, square 20 empty), one frame drawn so
    /// the squares are placed, and its reports collected.</summary>
    private static (BagRig Rig, List<ItemRequest> Reports) Filled()
    {
        var rig = new BagRig(BagShot.Populate("default"));
        var reports = new List<ItemRequest>();
        rig.Screen.Report = reports.Add;
        // Without this first frame the squares have no screen positions, and SquareCentre or
        // BarCentre would have nothing to return.
        rig.Frame();
        return (rig, reports);
    }

    /// <summary>Everything in the bag and on the bar, by reference.</summary>
    private static HashSet<ItemDefinition> Held(Player player)
    {
        // Compared by reference, so two equal-looking stacks still count as two things, and a
        // thing in two squares counts once.
        var held = new HashSet<ItemDefinition>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < 30; i++)
            if (player.Inventory.At(i) is { } item) held.Add(item);
        return held;
    }

    private static bool Rearrange()
    {
        var (rig, reports) = Filled();
        var player = rig.Player;
        var axe = player.Inventory.At(8);
        // Guards the check's premise. If the filled bag changes, the check reports that rather
        // than a false failure of the drag.
        if (axe is null || player.Inventory.At(20) is not null) return Say("    the filled bag is not as the shots fill it");
        rig.Drag(rig.Screen.SquareCentre(8)!.Value, rig.Screen.SquareCentre(20)!.Value);
        if (!ReferenceEquals(player.Inventory.At(20), axe) || player.Inventory.At(8) is not null)
            return Say($"    square 20 holds {player.Inventory.At(20)?.Name ?? "nothing"}, square 8 {player.Inventory.At(8)?.Name ?? "nothing"}");
        if (reports.Count != 1) return Say($"    the move was reported {reports.Count} time(s)");
        // Broken returns a description of the first broken rule. A null or empty result means the
        // bag is whole and the check passes. Otherwise Say prints the description and fails the
        // check.
        return BagInvariants.Broken(player) is not { Length: > 0 } broken || Say("    " + broken);
    }

    private static bool Store()
    {
        var (rig, _) = Filled();
        var player = rig.Player;
        // Taken before the drag so any lost or duplicated thing shows up as a different set
        // afterwards.
        var before = Held(player);
        var iron = player.Inventory.At(0);
        var was = player.Hotbar[3];
        rig.Drag(rig.Screen.SquareCentre(0)!.Value, rig.Screen.BarCentre(3)!.Value);
        if (!ReferenceEquals(player.Hotbar[3], iron)) return Say($"    the bar square holds {player.Hotbar[3]?.Name ?? "nothing"}");
        if (!Held(player).SetEquals(before)) return Say("    something was lost or made on the way");
        // Whatever the bar square held before must still be somewhere in the bag.
        if (was is not null && player.Inventory.IndexOf(was) < 0) return Say($"    {was.Name} left the bag");
        return BagInvariants.Broken(player) is not { Length: > 0 } broken || Say("    " + broken);
    }

    private static bool DropAndClick()
    {
        var (rig, reports) = Filled();
        var player = rig.Player;
        var axe = player.Inventory.At(8);
        var dropped = new List<ItemDefinition>();
        rig.Screen.DropRequested += dropped.Add;
        // PanelRect is read from the type, not the rig, after the frame that placed this window.
        var (x, y, w, h) = InventoryScreen.PanelRect;
        // The drop point is halfway across the space left of the window. Less than 10 px would
        // leave no clear point outside it.
        if (x < 10f) return Say($"    the window leaves no room beside it ({x})");
        rig.Drag(rig.Screen.SquareCentre(8)!.Value, new Vector2(x / 2f, y + h / 2f));
        if (dropped.Count != 1 || !ReferenceEquals(dropped[0], axe)) return Say($"    {dropped.Count} drop(s) asked");
        // A snapshot of all 30 squares by reference, taken after the drop, to compare against once
        // the click is done.
        var squares = Enumerable.Range(0, 30).Select(player.Inventory.At).ToList();
        rig.Frame();
        rig.Click(rig.Screen.SquareCentre(3)!.Value);
        rig.Frame();
        if (!Enumerable.Range(0, 30).All(i => ReferenceEquals(player.Inventory.At(i), squares[i])))
            return Say("    a click moved a square");
        // Neither the drop nor the click should reach Report. The drop goes only through
        // DropRequested.
        if (reports.Count != 0) return Say($"    {reports.Count} request(s) reported for a drop and a click");
        return true;
    }

    private static bool Squares()
    {
        foreach (var (width, height) in Canvases)
        {
            // A new rig for each canvas, so every size gets its own first frame.
            var rig = new BagRig(BagShot.Populate("default")) { CanvasWidth = width, CanvasHeight = height };
            rig.Frame();
            var (x, y, w, h) = InventoryScreen.PanelRect;
            // Inclusive bounds: a centre lying exactly on the window's edge still counts as
            // inside.
            bool Inside(Vector2 at) => at.X >= x && at.X <= x + w && at.Y >= y && at.Y <= y + h;
            int shown = 0;
            for (int i = 0; i < 24; i++)
            {
                // A bag square without a centre is not shown and is skipped, but at least one of
                // the 24 must be shown.
                if (rig.Screen.SquareCentre(i) is not { } centre) continue;
                shown++;
                if (!Inside(centre)) return Say($"    on {width}x{height} square {i} stands at {centre}, outside the window {x},{y} {w}x{h}");
            }
            if (shown == 0) return Say($"    on {width}x{height} no square is shown");
            // Unlike the bag squares, all six bar squares must be shown, and a missing one fails
            // like one outside.
            for (int bar = 0; bar < 6; bar++)
                if (rig.Screen.BarCentre(bar) is not { } centre || !Inside(centre))
                    return Say($"    on {width}x{height} bar square {bar} stands at {rig.Screen.BarCentre(bar)}, outside the window");
        }
        return true;
    }
}
