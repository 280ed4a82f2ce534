/*
 * Drives a BagRig through mouse drags of one item stack onto another and counts how many checks
 * fail. Run passes each of three scenarios to Check, which turns a pass, a failure or a thrown
 * exception into 0 or 1. Each scenario builds a fresh rig for every route, so nothing carries over
 * between drags. DragOnto places both stacks, draws a frame, drags, reads the UI for STACK before
 * releasing, then releases and draws again. The scenarios then compare cells by reference and by
 * count, and Report prints every mismatch.
 */
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Puts down a stack of 40 <b>onto a stack of 30 of the same thing</b>, on
/// every place it can be put down, and reads back what the rig's own screen
/// said <b>while the mouse was still down</b>.
/// </summary>
public static class StackDragSelfTest
{
    /// <summary>Runs every drag and returns the count of failures.</summary>
    public static int Run()
    {
        int failures = 0;
        // 40 + 30 = 70 fits under the MaxStack of 99 that Stack sets, so the whole dragged stack
        // should pour into the target.
        failures += Check("S1 40 dragged onto 30 of the same thing, on all four routes: one stack of 70 where it was dropped, the square it came from empty, and the ghost said STACK", S1PoursWhole);
        // 80 + 30 = 110 is over the cap of 99, so the target stops at 99 and 110 - 99 = 11 should
        // stay with the dragged stack.
        failures += Check("S2 80 dragged onto 30, on all four routes: the target fills to 99 and the 11 left over stay in the square they came from, the same stack", S2Remainder);
        // A full 99 has no room to take more, and plank and stone have different ids, so neither
        // case should merge.
        failures += Check("S3 onto a full stack of the same thing, or onto a different thing, the two squares exchange as they always did and the ghost never says STACK", S3Swaps);
        Console.WriteLine(failures == 0 ? "All stack drag checks passed." : $"{failures} stack drag check(s) FAILED.");
        return failures;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // An exception counts as one failure, so the rest of the run still goes ahead.
        try { passed = check(); }
        catch (Exception ex) { Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}"); return 1; }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Prints each collected problem and passes only when the list is empty.
    /// </summary>
    private static bool Report(List<string> bad)
    {
        foreach (string line in bad) Console.WriteLine("    " + line);
        return bad.Count == 0;
    }

    /// <summary>The four places a stack can be dropped onto another stack.</summary>
    private enum Route { BagToBag, BagToBar, BarToBar, BarToBag }

    /// <summary>
    /// The cell the mouse comes off and the cell the drop lands on, in that order.
    /// </summary>
    private static (int From, int To) Cells(Route route) => route switch
    {
        Route.BagToBag => (3, 7),
        Route.BagToBar => (3, Inventory.ReserveIndex(4)),
        Route.BarToBar => (Inventory.ReserveIndex(2), Inventory.ReserveIndex(4)),
        Route.BarToBag => (Inventory.ReserveIndex(2), 7),
        _ => throw new ArgumentOutOfRangeException(nameof(route)),
    };

    /// <summary>The centre of a cell's square, bag grid or character bar.</summary>
    private static Vector2 Centre(BagRig rig, int cell)
    {
        // Cells for which IsReserve holds are looked up on the character bar at the cell less 24;
        // any other cell is looked up on the bag grid by its own number.
        Vector2? centre = Inventory.IsReserve(cell)
            ? rig.Screen.BarCentre(cell - 24)
            : rig.Screen.SquareCentre(cell);
        // Without a drawn square there is no point to aim the pointer at, so this throws, and
        // Check counts the throw as a failure.
        if (centre is not Vector2 at) throw new InvalidOperationException($"the screen drew nothing at cell {cell}");
        return at;
    }

    private static bool Said(BagRig rig, string text) => PhysicsSelfTest.ReadBack(rig.Ui).Any(w => w.Text.Contains(text));

    /// <summary>
    /// MaxStack 99 is the cap that the 70, 99 and 11 figures in the scenarios rely on.
    /// </summary>
    private static ItemDefinition Stack(string id, int count) => new()
    {
        Id = id, Name = id.ToUpperInvariant(), Category = ItemCategory.Material, MaxStack = 99, Count = count,
    };

    /// <summary>
    /// Lays <paramref name="dragged"/> and <paramref name="target"/> out,
    /// drags from one square onto the other, and reads back, while the button
    /// is down, what the rig said about it.
    /// </summary>
    private static bool DragOnto(BagRig rig, int from, int to, ItemDefinition dragged, ItemDefinition target)
    {
        rig.Player.Inventory.Place(from, dragged);
        rig.Player.Inventory.Place(to, target);
        // Draws the placed stacks before Centre looks up where their squares are.
        rig.Frame();
        rig.Drag(Centre(rig, from), Centre(rig, to), false);
        // Reads the UI while the button is still held, because the word is checked before any drop
        // takes place.
        bool stack = Said(rig, "STACK");
        // Releases over the target square, so the drop lands on the same cell the drag ended on.
        rig.Screen.OnPointerUp(Centre(rig, to), rig.Player);
        rig.Frame(Centre(rig, to));
        return stack;
    }

    private static bool S1PoursWhole()
    {
        var bad = new List<string>();
        foreach (Route route in Enum.GetValues<Route>())
        {
            // A new rig on each route keeps one route's leftovers out of the next.
            var rig = new BagRig();
            (int from, int to) = Cells(route);
            ItemDefinition dragged = Stack("plank", 40);
            ItemDefinition target = Stack("plank", 30);

            if (!DragOnto(rig, from, to, dragged, target)) bad.Add($"{route}: the ghost did not say STACK");
            // The reference check requires the target object itself to grow to 70, not a new
            // object in its place.
            if (rig.Player.Inventory.At(to) is not { } onto || !ReferenceEquals(onto, target) || target.Count != 70) bad.Add($"{route}: the target holds {rig.Player.Inventory.At(to)?.Count.ToString() ?? "nothing"}, not the 70");
            if (rig.Player.Inventory.At(from) is { } left) bad.Add($"{route}: {left.Count} left behind in the square the stack came from");
        }
        return Report(bad);
    }

    private static bool S2Remainder()
    {
        var bad = new List<string>();
        foreach (Route route in Enum.GetValues<Route>())
        {
            var rig = new BagRig();
            (int from, int to) = Cells(route);
            ItemDefinition dragged = Stack("plank", 80);
            ItemDefinition target = Stack("plank", 30);

            DragOnto(rig, from, to, dragged, target);
            if (rig.Player.Inventory.At(to) is not { } onto || !ReferenceEquals(onto, target) || target.Count != 99) bad.Add($"{route}: the target holds {rig.Player.Inventory.At(to)?.Count.ToString() ?? "nothing"}, not 99");
            // The dragged object itself must still sit in its cell, holding the 11 that did not
            // fit.
            if (rig.Player.Inventory.At(from) is not { } was || !ReferenceEquals(was, dragged) || dragged.Count != 11) bad.Add($"{route}: the square it came from holds {rig.Player.Inventory.At(from)?.Count.ToString() ?? "nothing"}, not the 11 left over");
        }
        return Report(bad);
    }

    private static bool S3Swaps()
    {
        var bad = new List<string>();
        (string Name, Func<ItemDefinition> Dragged, Func<ItemDefinition> Target)[] shapes =
        {
            ("5 onto a full 99", () => Stack("plank", 5), () => Stack("plank", 99)),
            ("planks onto stone", () => Stack("plank", 5), () => Stack("stone", 30)),
        };

        foreach (var (name, dragged, target) in shapes)
        {
            foreach (Route route in Enum.GetValues<Route>())
            {
                var rig = new BagRig();
                (int from, int to) = Cells(route);
                ItemDefinition carried = dragged();
                ItemDefinition holder = target();
                // The counts are taken before the drag because any merge would change these
                // objects in place.
                int carriedCount = carried.Count;
                int holderCount = holder.Count;

                if (DragOnto(rig, from, to, carried, holder)) bad.Add($"{name} ({route}): the ghost said STACK");
                // An exchange means each object now sits in the other's cell.
                if (!ReferenceEquals(rig.Player.Inventory.At(to), carried) || !ReferenceEquals(rig.Player.Inventory.At(from), holder))
                    bad.Add($"{name} ({route}): the two squares did not exchange");
                if (carried.Count != carriedCount || holder.Count != holderCount)
                    bad.Add($"{name} ({route}): counts changed to {carried.Count} and {holder.Count}");
            }
        }
        return Report(bad);
    }
}
