/*
 * Checks that the building editor acts as a player's drafting table only while a crafting-bench
 * session is open, and as the unrestricted Gamemaker editor otherwise. TableScreen runs nine
 * checks in turn. Each builds its own TableRig, drives the forge through its ForChecks hooks,
 * frames and input calls, then reads back the design, the shelf, the world database and the rig's
 * counters. A check's lambda returns true, or the result of Say with a message naming what went
 * wrong. The results of Check are summed into the number TableScreen returns, and TableShots runs
 * last.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The checks for the building forge opened at a player's crafting bench (HR48): the drafter's table.
/// </summary>
internal static partial class HomesteadSelfTest
{
    // ---- the building forge opened at the table (HR48) ------------------------------------------------------

    private static int TableScreen()
    {
        // Sum of what Check returns for each of the nine checks below; TableShots adds nothing to
        // it.
        int bad = 0;

        bad += Check("the building forge is a player's exactly while a bench session is open (HR48): the table lists the plans they drew and COPIES of the plans they own - never the world's buildings, and it imports none of them - and UNLOCK ALL lists every plan of the shelf", () =>
        {
            // This using has no braces, so the no-session rig lives only for the single if
            // statement and is disposed before the session rig is built.
            using (new TableRig(craftingOpen: false))
                if (BuildingForgeScreen.PlayerModeForChecks)
                    return Say("    the Gamemaker's forge, with no bench session, thinks it is a player's");

            // Each rig decides the forge's mode from craftingOpen, so PlayerModeForChecks has to
            // be read while that rig is alive.
            using var rig = new TableRig(craftingOpen: true);
            if (!BuildingForgeScreen.PlayerModeForChecks)
                return Say("    a bench session is open and the forge is not a player's");
            // Messages that start with FLOOR report a broken precondition of the rig, not the
            // behaviour under test. The count check expects TableStockWorld to have saved one
            // design for each catalogue plan, plus the decoy saved next.
            TableStockWorld(rig);
            // the world holds a building too: the table may never mistake it for the player's (HR48)
            rig.Database.Save(TableCottage(8).ToBlueprint("world-decoy", "WORLD DECOY"));
            int worldHolds = rig.Database.All.Count;
            if (worldHolds != HomesteadPlans.Catalogue.Count + 1)
                return Say($"    FLOOR: the world has a design for {worldHolds - 1} of the {HomesteadPlans.Catalogue.Count} plans the drafter sells");

            // Frame(TableRig.Away) draws one frame with the pointer away from the board. Comparing
            // the database count before and after shows that opening the table pulled nothing in.
            rig.Forge.OpenedAtTable();
            rig.Frame(TableRig.Away);
            if (rig.Database.All.Count != worldHolds)
                return Say($"    opening the table imported {rig.Database.All.Count - worldHolds} building(s) from the world into the library");

            // a new player's table lists nothing it has made - never a design fetched out of the world's database
            if (rig.Forge.LibraryForChecks.Count != 0)
                return Say($"    a new player's table lists {rig.Forge.LibraryForChecks.Count} row(s): {string.Join(", ", rig.Forge.LibraryForChecks.Select(r => r.Label))}");
            // A rough sign that the entry screen drew: fewer than 50 queued UI items counts as
            // drawing next to nothing.
            if (rig.Ui.QueuedForChecks().Count < 50)
                return Say("    the table's entry screen draws next to nothing");

            // a plan they have drawn first, by name, the copies of plans they own under it
            var mine = new FreeBuilding();
            // A one-block building is enough to give the shelf a second plan with a different
            // drawing.
            mine.SetBlock(1, 0, 1, "FLOOR");
            rig.Shelf.Save(mine, "Shed", null, out _);
            rig.Shelf.Save(TableCottage(8), "Cottage", null, out _);
            // The table is opened again so its list is rebuilt from the shelf. COTTAGE comes first
            // although Shed was saved first, so the list does not follow the order of saving.
            // Labels are shown in upper case.
            rig.Forge.OpenedAtTable();
            var labels = rig.Forge.LibraryForChecks.Select(r => r.Label).ToList();
            if (!labels.SequenceEqual(new[] { "COTTAGE", "SHED" }))
                return Say("    the table lists " + string.Join(", ", labels) + ", not the player's two plans");

            // ...and one plan they own, after which the copies group and show the title they know it by
            rig.Who.Learn(HomesteadPlans.TrainingIdOf("cottage_small"));
            // LibraryForChecks is read without reopening, so learning a plan must show in the list
            // at once. Expected rows: the two own plans at 0 and 1, a header at 2 that cannot be
            // opened, and the openable copy at 3, titled with the plan's own title.
            var owned = rig.Forge.LibraryForChecks;
            if (owned.Count != 4 || owned[2].Open || owned[2].Label != "COPIES OF THE PLANS YOU OWN"
                || owned[3].Label != "COPY OF SMALL COTTAGE" || !owned[3].Open)
                return Say("    one plan owned lists as " + string.Join(" | ", owned.Select(r => r.Label)));

            // UNLOCK ALL: every plan of the shelf
            rig.Who.ToggleUnlockAll();
            // With UNLOCK ALL the rows are the two own plans, the header, and one copy row for
            // every catalogue plan, hence 3 plus the catalogue count. A DECOY label would mean the
            // world's building leaked into the list.
            var all = rig.Forge.LibraryForChecks.Select(r => r.Label).ToList();
            if (all.Count != 3 + HomesteadPlans.Catalogue.Count || all.Any(l => l.Contains("DECOY", StringComparison.Ordinal)))
                return Say("    UNLOCK ALL lists " + string.Join(" | ", all));

            // a copy of a plan the player owns opens as a drawing: blocks only, nothing a plan may not carry,
            // named as a copy (HR48)
            rig.Forge.OpenRowForChecks(3);
            // Row 3 is still the first copy row, because the rows above it do not change under
            // UNLOCK ALL.
            var copy = rig.Forge.DesignForChecks;
            if (copy == null)
                return Say("    a copy row opens nothing");
            // A copy must hold blocks and nothing else a world building carries: no furniture,
            // villager spawn, sale sign, guard posts, price or source. BlockCount must not be
            // zero, so an empty copy also fails.
            if (copy.Furniture.Count != 0 || copy.NpcSpawn.HasValue || copy.SaleSign != null
                || copy.GuardPosts.Count != 0 || copy.Price != 0 || copy.Source != null || copy.BlockCount == 0)
                return Say("    a copy opens with something a plan may not carry, or empty");
            // Upper-casing first makes the COPY suffix match whatever case the forge names it in.
            if (!rig.Forge.NameForChecks.ToUpperInvariant().EndsWith("COPY", StringComparison.Ordinal))
                return Say("    the copy is named '" + rig.Forge.NameForChecks + "'");
            rig.Forge.ReturnToList();
            rig.Forge.OpenRowForChecks(0);
            var plan = rig.Forge.DesignForChecks;
            // PlayerPlans.IdFor is compared rather than the object. Two builds of TableCottage(8)
            // give the same id, so row 0 must hold that same drawing.
            if (plan == null || PlayerPlans.IdFor(plan) != PlayerPlans.IdFor(TableCottage(8)))
                return Say("    a plan's row does not open that plan");
            return true;
        });

        // The player's seven tools. The forge reports a display name such as Block, so the
        // comparison ignores case.
        bad += Check("a player has the seven tools that make a building out of cells (HR48): block, detail, carve, paint, piece, door and floor - not the villager's spot, the FOR SALE board or the guards, by the rail or by the number keys - no furnishing of either floor, and a palette without the hidden wall, the hidden light and water", () =>
        {
            using var rig = new TableRig(craftingOpen: true);
            rig.Forge.OpenedAtTable();
            rig.Forge.NewPlanForChecks();
            rig.Frame(TableRig.Away);
            foreach (var tool in new[] { "block", "detail", "carve", "paint", "piece", "door", "floor" })
            {
                rig.Forge.ToolForChecks(tool);
                if (!string.Equals(rig.Forge.ToolNameForChecks, tool, StringComparison.OrdinalIgnoreCase))
                    return Say($"    the {tool} tool is not a player's: the forge stayed on " + rig.Forge.ToolNameForChecks);
            }
            // ...but the rail's villager, notice and guard are ignored, and so are their number keys
            rig.Forge.ToolForChecks("block");
            foreach (var denied in new[] { "npc", "sign", "guard" })
            {
                rig.Forge.ToolForChecks(denied);
                if (rig.Forge.ToolNameForChecks != "Block")
                    return Say($"    the {denied} tool is a player's: the forge went to " + rig.Forge.ToolNameForChecks);
            }
            // Number6 gives Door, the sixth tool in the order listed above. So 8, 9 and 0 sit
            // where the three refused tools follow in the Gamemaker's list of ten, and each of
            // them must leave the forge on Block.
            foreach (Key key in new[] { Key.Number8, Key.Number9, Key.Number0 })
            {
                rig.Forge.PressKeyForChecks(key);
                if (rig.Forge.ToolNameForChecks != "Block")
                    return Say($"    the key {key} reached a tool a player does not have: {rig.Forge.ToolNameForChecks}");
            }
            rig.Forge.PressKeyForChecks(Key.Number6);
            if (rig.Forge.ToolNameForChecks != "Door")
                return Say("    the number keys no longer pick a player's tools (6 gave " + rig.Forge.ToolNameForChecks + ")");
            rig.Forge.ToolForChecks("block");
            // Both floors are tried; at the Gamemaker's forge false gives FurnishGround. A
            // player's table must stay in Build for both.
            rig.Forge.FurnishForChecks(false);
            rig.Forge.FurnishForChecks(true);
            if (rig.Forge.ModeForChecks != "Build")
                return Say("    a player's table is furnishing a floor (" + rig.Forge.ModeForChecks + ")");

            var forbidden = new[] { "CLIP", "GLOW", "WATER_BLOCK" };
            var blocks = rig.Forge.PaletteForChecks;
            // The palette is checked both ways. None of the three forbidden names may appear, and
            // every other name that BuildingPalette.IsBlock accepts must be offered.
            if (blocks.Any(forbidden.Contains))
                return Say($"    a player's block palette offers the hidden wall, hidden light or water");
            if (BuildingPalette.All.Where(e => BuildingPalette.IsBlock(e.Name) && !forbidden.Contains(e.Name))
                    .Any(e => !blocks.Contains(e.Name)))
                return Say("    a player's block palette lacks an ordinary material");
            rig.Forge.ToolForChecks("detail");
            var detail = rig.Forge.PaletteForChecks;
            if (detail.Any(forbidden.Contains))
                return Say("    a player's detail palette offers a forbidden material");
            // FERN and PLANK stand for the finishing materials the detail tool must still offer to
            // a player.
            if (!detail.Contains("FERN") || !detail.Contains("PLANK"))
                return Say("    a player's detail palette lacks the finishing materials");

            rig.Frame(TableRig.Away);
            // The editor draws far more than the entry screen, so its threshold of 200 queued
            // items is higher than the 50 used above.
            return rig.Ui.QueuedForChecks().Count > 200 || Say("    the table's editor draws next to nothing");
        });

        bad += Check("a new plan starts in a material the table offers (review m3): whatever the forge last laid with - the hidden wall, hidden light or water the Gamemaker painted at the Portal, or a detail-only finish a player drew with and left - the first block laid at a table is a plan material, from NEW PLAN, from redrawing a plan and from a copy of one they own; and a material the palette has is left as it was, so a player's choice carries from plan to plan", () =>
        {
            // Four left-over materials times three ways of starting a drawing: twelve fresh rigs,
            // so no state carries from one case to the next.
            foreach (var forgotten in new[] { "CLIP", "GLOW", "WATER_BLOCK", "FERN" })
            foreach (var start in new[] { "NEW PLAN", "redrawing a plan", "a copy" })
            {
                using var rig = new TableRig(craftingOpen: true);
                TableStockWorld(rig);
                rig.Who.Learn(HomesteadPlans.TrainingIdOf("cottage_small"));
                rig.Shelf.Save(TableCottage(8), "Kept", null, out _);
                rig.Forge.OpenedAtTable();
                // The material is forced after opening and before starting the drawing, standing
                // for whatever the forge last laid with.
                rig.Forge.MaterialForChecks(forgotten);
                var rows = rig.Forge.LibraryForChecks.ToList();
                // The first openable row titled COPY OF is the copy, and the first other openable
                // row is the kept plan. The header is skipped because it is not openable.
                var copy = rows.FindIndex(r => r.Open && r.Label.StartsWith("COPY OF", StringComparison.Ordinal));
                var own = rows.FindIndex(r => r.Open && !r.Label.StartsWith("COPY OF", StringComparison.Ordinal));
                if (copy < 0 || own < 0)
                    return Say("    FLOOR: the table lists no plan or no copy to start from (" + string.Join(" | ", rows.Select(r => r.Label)) + ")");
                if (start == "NEW PLAN")
                    rig.Forge.NewPlanForChecks();
                else
                    rig.Forge.OpenRowForChecks(start == "a copy" ? copy : own);
                var design = rig.Forge.DesignForChecks;
                if (design == null)
                    return Say("    FLOOR: " + start + " opened no drawing");
                rig.Frame(TableRig.Away);
                // The same start and end cell make a one-cell stroke at (40, 0, 40).
                rig.Forge.StrokeForChecks("block", new(40, 0, 40), new(40, 0, 40));
                var laid = design.BlockAt(40, 0, 40);
                if (laid == null)
                    return Say($"    with {forgotten} left in the forge, the first click of {start} laid nothing ('{rig.Forge.StatusForChecks}')");
                // The first block must be both allowed in a plan and a block-palette material. A
                // detail-only finish such as FERN fails the second test even if it passes the
                // first.
                if (!PlayerPlans.MaterialAllowed(laid) || !BuildingPalette.IsBlock(laid))
                    return Say($"    with {forgotten} left in the forge, the first block of {start} was {laid}: a material the table does not offer");
            }

            // and the material the palette HAS is left as it was - a player's choice carries from plan to plan
            using var held = new TableRig(craftingOpen: true);
            held.Forge.OpenedAtTable();
            held.Forge.MaterialForChecks("PLANK");
            held.Forge.NewPlanForChecks();
            held.Forge.StrokeForChecks("block", new(40, 0, 40), new(40, 0, 40));
            return held.Forge.DesignForChecks!.BlockAt(40, 0, 40) == "PLANK"
                   || Say("    a material the palette offers was swapped for another at a new plan: the player's choice does not carry on");
        });

        // Struck counts the strokes the rig is told about. It is checked after each action, so one
        // click and one drag must each add exactly one.
        bad += Check("drawing at the table (HR48): a click lays a block, a drag a row, a right click takes one away - each a stroke of the pencil (Struck) - while a click on nothing, an undo and a refused stroke are not; and the drawing is the plan's, not the world's", () =>
        {
            using var rig = new TableRig(craftingOpen: true);
            rig.Forge.OpenedAtTable();
            rig.Forge.NewPlanForChecks();
            rig.Frame(TableRig.Away);
            var design = rig.Forge.DesignForChecks!;
            rig.Forge.MaterialForChecks("FLOOR");
            // The point is floored to a cell, so (20.5, 0, 20.5) lands on cell (20, 0, 20).
            rig.Click(new Vector3(20.5f, 0, 20.5f));               // a click lays a block
            if (design.BlockAt(20, 0, 20) != "FLOOR")
                return Say("    the ground click laid nothing");
            if (rig.Struck != 1)
                return Say($"    a block laid is {rig.Struck} stroke(s) of the pencil, not one");
            rig.Forge.MaterialForChecks("WALL");
            // A drag along x at height 1 from 20.5 to 24.5 covers cells 20 to 24: five WALL blocks
            // in a single stroke.
            rig.Drag(new Vector3(20.5f, 1, 20.5f), new Vector3(24.5f, 1, 20.5f));
            for (int x = 20; x <= 24; x++)
                if (design.BlockAt(x, 1, 20) != "WALL")
                    return Say($"    the drag missed ({x}, 1, 20)");
            if (rig.Struck != 2)
                return Say($"    a row laid by one drag is {rig.Struck - 1} stroke(s), not one");
            rig.RightClick(new Vector3(24.5f, 40, 20.5f));         // a click on nothing takes nothing
            if (design.BlockAt(24, 1, 20) != "WALL" || rig.Struck != 2)
                return Say("    a click on the sky took a block, or moved the pencil");
            // The right click aims at height 2, on top of the WALL at (24, 1, 20), and that is the
            // block it must remove.
            rig.RightClick(new Vector3(24.5f, 2, 20.5f));          // and a block is taken away
            if (design.BlockAt(24, 1, 20) != null)
                return Say("    the right click did not take the block away");
            if (rig.Struck != 3)
                return Say("    taking a block away did not move the pencil");
            rig.Forge.UndoForChecks();                             // an undo is not a stroke
            if (design.BlockAt(24, 1, 20) != "WALL" || rig.Struck != 3)
                return Say("    undo did not put the block back, or moved the pencil");
            // a stroke that changed nothing is not a stroke
            rig.Forge.StrokeForChecks("block", new(20, 1, 20), new(20, 1, 20));
            if (rig.Struck != 3 || design.BlockCount != 6)
                return Say($"    a stroke that changed nothing moved the pencil ({rig.Struck} strokes, {design.BlockCount} blocks)");
            // nothing is kept and nothing is put in the world's library before SAVE
            return rig.Shelf.All.Count == 0 && rig.Kept.Count == 0 && rig.Database.All.Count == 0
                   || Say("    drawing alone kept a plan, or put something in the world's library");
        });

        bad += Check("a plan has its caps, said at the stroke (HR50): a stroke past 12,000 blocks or 20,000 detail cells is taken back whole with the cap said and no pencil stroke, a ninth door is refused, and a stroke inside the caps is laid", () =>
        {
            using var rig = new TableRig(craftingOpen: true);
            rig.Forge.OpenedAtTable();
            rig.Forge.NewPlanForChecks();
            rig.Frame(TableRig.Away);
            var design = rig.Forge.DesignForChecks!;

            // 13,824 blocks laid as one stroke: the cap refuses it, says so, and moves no pencil
            rig.Forge.MaterialForChecks("WALL");
            // 48 × 6 × 48 = 13,824 cells, over the 12,000 cap, so the whole stroke is refused and
            // none of it is laid.
            rig.Forge.StrokeForChecks("block", new(0, 0, 0), new(47, 5, 47));
            if (design.BlockCount != 0)
                return Say($"    a stroke of 13,824 blocks was laid ({design.BlockCount:N0} stand)");
            if (!rig.Forge.StatusForChecks.Contains("12,000", StringComparison.Ordinal))
                return Say("    the cap is not said at the stroke: '" + rig.Forge.StatusForChecks + "'");
            if (rig.Struck != 0)
                return Say("    a refused stroke moved the pencil");

            // a stroke inside it is laid whole, and the next one past it is refused and changes nothing
            rig.Forge.StrokeForChecks("block", new(0, 0, 0), new(47, 3, 47));
            // 48 × 4 × 48 = 9,216 cells, within the cap, laid as one stroke.
            if (design.BlockCount != 9_216 || rig.Struck != 1)
                return Say($"    a stroke inside the cap was not laid whole ({design.BlockCount:N0} blocks, {rig.Struck} stroke(s))");
            // This stroke alone is 48 × 3 × 48 = 6,912 cells, but 9,216 plus 6,912 is 16,128. The
            // cap counts the plan's total, not the stroke.
            rig.Forge.StrokeForChecks("block", new(0, 4, 0), new(47, 6, 47));
            if (design.BlockCount != 9_216 || rig.Struck != 1)
                return Say($"    a stroke past the cap changed the drawing ({design.BlockCount:N0} blocks)");

            // and UNDO reaches the accepted stroke, not anything half-done
            rig.Forge.UndoForChecks();
            // Undo reaching the accepted stroke shows that the refused one left no step of its own
            // to undo.
            if (design.BlockCount != 0)
                return Say("    undo after a refused stroke did not take the accepted one back");

            // the same account for detail: a stroke past 20,000 detail cells is refused and said
            rig.Forge.ToolForChecks("detail");
            rig.Forge.MaterialForChecks("PLANK");
            rig.Forge.StrokeForChecks("detail", new(90, 8, 90), new(189, 32, 98));   // 100 x 25 x 9 = 22,500
            if (design.QuarterCount != 0 || !rig.Forge.StatusForChecks.Contains("20,000", StringComparison.Ordinal))
                return Say("    a stroke of 22,500 detail cells was laid, or the cap is not said ('" + rig.Forge.StatusForChecks + "')");
            // 10 × 5 × 9 cells (x 90 to 99, y 8 to 12, z 90 to 98). QuarterCount counts detail
            // cells apart from blocks.
            rig.Forge.StrokeForChecks("detail", new(90, 8, 90), new(99, 12, 98));    // 450 cells: within it
            if (design.QuarterCount != 450)
                return Say($"    a detail stroke inside the cap was not laid ({design.QuarterCount})");

            // the door cap (HR50): seven doors stand on a wall, an eighth is marked, and a ninth is refused
            // with the cap said
            rig.Forge.OpenedAtTable();
            rig.Forge.NewPlanForChecks();
            var door = rig.Forge.DesignForChecks!;
            // A solid wall at x = 5, four high and 40 long, so every door below has wall to sit
            // in.
            for (int z = 0; z < 40; z++)
                for (int y = 0; y <= 3; y++)
                    door.SetBlock(5, y, z, "WALL");
            for (int i = 0; i < 7; i++)
                door.AddDoor(new StructureDoor { X0 = 5, X1 = 5, Y0 = 1, Y1 = 2, Z0 = 2 + i * 4, Z1 = 2 + i * 4 }, out _);
            rig.Forge.StrokeForChecks("door", new(5, 1, 30), new(5, 2, 30));        // the eighth
            if (door.Doors.Count != 8)
                return Say($"    the eighth door was refused ({door.Doors.Count} marked): {rig.Forge.StatusForChecks}");
            // The cap is eight doors; a ninth leaves the count at 8, and the status must say 8
            // DOORS.
            rig.Forge.StrokeForChecks("door", new(5, 1, 34), new(5, 2, 34));        // the ninth
            return door.Doors.Count == 8 && rig.Forge.StatusForChecks.Contains("8 DOORS", StringComparison.Ordinal)
                   || Say($"    a ninth door was marked, or the cap is not said ({door.Doors.Count}: '{rig.Forge.StatusForChecks}')");
        });

        bad += Check("the plan's name is typed into its own line (HR48): letters go in while it is being typed, at most 22, Backspace takes one back, Enter ends it, a press anywhere ends it, control characters never go in - and when it is not being typed the letters go nowhere and the forge says it is not typing", () =>
        {
            using var rig = new TableRig(craftingOpen: true);
            rig.Forge.OpenedAtTable();
            // IsTyping must be false both at the entry screen and on a fresh drawing until the
            // name's line is clicked.
            if (rig.Forge.IsTyping)
                return Say("    the forge says it is typing at the entry screen");
            rig.Forge.NewPlanForChecks();
            if (rig.Forge.IsTyping)
                return Say("    the forge says it is typing before the name is clicked");
            foreach (char letter in "ignored")                  // nothing is typed unclicked
                rig.Forge.OnCharacter(letter);
            if (rig.Forge.NameForChecks.Length != 0)
                return Say("    letters typed while not naming went into the name");

            // StartNamingForChecks stands for clicking the name's line, the only way typing
            // begins.
            rig.Forge.StartNamingForChecks();
            if (!rig.Forge.IsTyping)
                return Say("    the name is being typed and the forge does not say so");
            foreach (char letter in "Hello World")
                rig.Forge.OnCharacter(letter);
            if (rig.Forge.NameForChecks != "Hello World")
                return Say("    the name is '" + rig.Forge.NameForChecks + "'");
            // A newline, a tab, a bell and a lone high surrogate must all be dropped, leaving the
            // name as it was.
            foreach (char invalid in new[] { '\n', '\t', '\u0007', '\ud83d' })   // a surrogate is not a character
                rig.Forge.OnCharacter(invalid);
            if (rig.Forge.NameForChecks != "Hello World")
                return Say("    a control character or a lone surrogate went into the name");

            rig.Forge.PressKeyForChecks(Key.Backspace);
            if (rig.Forge.NameForChecks != "Hello Worl")
                return Say("    Backspace left '" + rig.Forge.NameForChecks + "'");
            // After Backspace the name has 10 letters, so only 12 of the 40 x's fit before the
            // limit of 22.
            foreach (char letter in new string('x', 40))        // 40 more letters: only 22 in all go in
                rig.Forge.OnCharacter(letter);
            if (rig.Forge.NameForChecks.Length != 22)
                return Say($"    the name runs to {rig.Forge.NameForChecks.Length} letters, not 22");
            // a number key pressed while typing does not pick a tool
            rig.Forge.PressKeyForChecks(Key.Number6);
            if (rig.Forge.ToolNameForChecks != "Block")
                return Say("    a number key picked a tool while the name was being typed");

            rig.Forge.PressKeyForChecks(Key.Enter);
            if (rig.Forge.NamingForChecks || rig.Forge.IsTyping)
                return Say("    Enter did not end the name");

            // Escape while typing ends the naming only - the player stays on the drawing, never the world's screen
            rig.Forge.StartNamingForChecks();
            rig.Forge.PressKeyForChecks(Key.Escape);
            // Closed, Left and Back all zero: Escape must not close to the Portal, leave the table
            // or step back to the list.
            if (rig.Forge.NamingForChecks || rig.Closed != 0 || rig.Left != 0 || rig.Back != 0)
                return Say("    Escape while typing did more than end the name");

            // and a press anywhere on the board ends it too
            rig.Forge.StartNamingForChecks();
            // (5, 5) is on the tools rail, away from the name's button. A press there plus its
            // release must end the naming.
            rig.Forge.PressForChecks(new Vector2(5, 5));            // the tools rail, off the name's button
            rig.Forge.ReleaseForChecks(new Vector2(5, 5));
            return !rig.Forge.NamingForChecks || Say("    a press on the board did not end the name");
        });

        bad += Check("SAVE PLAN keeps a PLAN (HR50): validated, addressed and filed on the player's shelf - nothing in the world's library - and the table is back at its list with the plan on it; an empty board, a forbidden block or an over-cap drawing is refused with the drawing still in hand; the unsaved-work prompt's SAVE does the same; redrawing takes the old plan's place; a held DELETE takes it away", () =>
        {
            using var rig = new TableRig(craftingOpen: true);
            rig.Forge.OpenedAtTable();
            rig.Forge.NewPlanForChecks();

            // an empty board is refused, not kept
            rig.Forge.SaveForChecks();
            // A refused save keeps the design in hand, so DesignForChecks stays non-null.
            if (rig.Shelf.All.Count != 0 || rig.Kept.Count != 0 || rig.Forge.DesignForChecks == null)
                return Say("    an empty board was kept, or the table left it");

            // ...and the unsaved-work prompt's SAVE does not keep it either
            if (rig.Forge.TrySaveForChecks() || rig.Shelf.All.Count != 0)
                return Say("    the unsaved-work prompt's SAVE kept an empty board");
            var design = rig.Forge.DesignForChecks!;

            // a hidden wall is refused
            foreach (var ((x, y, z), material) in TableCottage(8).BlockCells)
                design.SetBlock(x, y, z, material);                 // the cottage drawn onto the board
            foreach (var door in TableCottage(8).Doors)
                design.AddDoor(new() { X0 = door.X0, X1 = door.X1, Y0 = door.Y0, Y1 = door.Y1, Z0 = door.Z0, Z1 = door.Z1 }, out _);
            // One CLIP block is enough to make the whole save refused.
            design.SetBlock(12, 1, 12, "CLIP");
            rig.Forge.SaveForChecks();
            if (rig.Shelf.All.Count != 0 || rig.Forge.DesignForChecks == null)
                return Say("    a drawing with a hidden wall was kept");

            // a good drawing is kept on the drafter's SHELF, by name and addressed, and the table is back at its list
            design.RemoveBlock(12, 1, 12);
            rig.Forge.StartNamingForChecks();
            foreach (char letter in "My Cottage")
                rig.Forge.OnCharacter(letter);
            rig.Forge.PressKeyForChecks(Key.Enter);
            rig.Forge.SaveForChecks();
            if (rig.Shelf.All.Count != 1 || rig.Kept.Count != 1)
                return Say($"    SAVE PLAN kept {rig.Shelf.All.Count} plan(s) and told {rig.Kept.Count}");
            var kept = rig.Shelf.All[0];
            // The id equals IdFor of TableCottage(8) although the name given is My Cottage. The
            // plan is filed as the id plus .json under the rig's shelf folder.
            if (kept.Name != "My Cottage" || kept.Id != PlayerPlans.IdFor(TableCottage(8)) || !File.Exists(Path.Combine(rig.Dir!, "shelf", kept.Id + ".json")))
                return Say("    the plan kept is '" + kept.Name + "' " + kept.Id);
            // A successful save returns the table to its list, so the design is no longer held.
            if (rig.Forge.DesignForChecks != null)
                return Say("    the table stays on the drawing after a plan is kept");
            if (rig.Database.All.Count != 0)
                return Say("    a plan was put in the world's library");
            if (!rig.Forge.LibraryForChecks.Select(r => r.Label).SequenceEqual(new[] { "MY COTTAGE" }))
                return Say("    the kept plan is not on the table's list");

            // ...redrawing it keeps it in the old one's place, and DELETE takes it away
            rig.Forge.OpenRowForChecks(0);
            // Opening a kept plan starts with no unsaved work; the first change must raise it at
            // once.
            if (rig.Forge.HasUnsavedForChecks)
                return Say("    an opened plan says it has unsaved work");
            rig.Forge.DesignForChecks!.SetBlock(30, 0, 30, "FLOOR");
            if (!rig.Forge.HasUnsavedForChecks)                 // a thing changed, and keeping it is on offer at once
                return Say("    a redrawn plan does not say it has unsaved work");
            if (!rig.Forge.TrySaveForChecks())                  // ...and the prompt's SAVE keeps a good drawing too
                return Say("    the unsaved-work prompt's SAVE did not keep a good redrawing");
            // The shelf still holds one plan, but under a new id. The changed drawing has a new id
            // and replaces the old plan rather than sitting beside it.
            if (rig.Shelf.All.Count != 1 || rig.Shelf.All[0].Id == kept.Id)
                return Say("    the redrawn plan did not take the old one's place");
            // Kept counts each save the rig is told of: the first one plus this redrawing.
            if (rig.Kept.Count != 2)
                return Say("    the second keeping was not told");
            rig.Forge.OpenRowForChecks(0);
            // Deleting must empty both the shelf list and the folder on disk, and return to the
            // list.
            rig.Forge.DeletePlanForChecks();
            return rig.Shelf.All.Count == 0 && Directory.GetFiles(Path.Combine(rig.Dir!, "shelf")).Length == 0
                   && rig.Forge.DesignForChecks == null || Say("    DELETE did not take the plan off the shelf");
        });

        bad += Check("the table is left like a bench of the player's own (HR48): LEAVE, the foot's button and Escape at the list ask the GAME to take them back to the world (LeaveRequested) and never the Portal (CloseRequested); Escape on a drawing steps back to the list first; the Gamemaker's forge, with no session, still closes to the Portal", () =>
        {
            using (var rig = new TableRig(craftingOpen: true))
            {
                rig.Forge.OpenedAtTable();
                // CloseForChecks is the foot's LEAVE. At a player's table it must raise
                // LeaveRequested, counted in Left, and never CloseRequested, counted in Closed.
                rig.Forge.CloseForChecks();               // the foot's LEAVE
                if (rig.Left != 1 || rig.Closed != 0)
                    return Say($"    the table's LEAVE gave {rig.Left} leave(s) and {rig.Closed} Portal close(s)");
                rig.Forge.PressKeyForChecks(Key.Escape);
                if (rig.Left != 2 || rig.Closed != 0)
                    return Say("    Escape at the list did not leave the table the player's way");
                // Escape on a drawing steps back to the LIST, never to the world
                rig.Forge.NewPlanForChecks();
                // On a drawing Escape only steps back, counted in Back, and Left stays at 2.
                rig.Forge.PressKeyForChecks(Key.Escape);
                if (rig.Back != 1 || rig.Left != 2)
                    return Say("    Escape on a drawing did not step back to the list first");
            }

            // the Gamemaker's Portal (HR48): no bench session, so CLOSE goes back to the Portal as it did
            using var gamemaker = new TableRig(craftingOpen: false);
            gamemaker.Forge.CloseForChecks();
            if (gamemaker.Closed != 1 || gamemaker.Left != 0)
                return Say($"    the Gamemaker's forge closed {gamemaker.Closed} time(s) to the Portal and left {gamemaker.Left}");
            gamemaker.Forge.PressKeyForChecks(Key.Escape);
            return gamemaker.Closed == 2 && gamemaker.Left == 0
                   || Say("    Escape in the Gamemaker's forge no longer closes to the Portal");
        });

        bad += Check("the Gamemaker's Portal is as it was (HR48): with no bench session the forge has all ten tools and the whole palette, a stroke moves no pencil, nothing is capped at the stroke, and the forge's entry is the world's library", () =>
        {
            using var rig = new TableRig(craftingOpen: false);
            // NewForChecks is the Gamemaker's new design, as opposed to the table's
            // NewPlanForChecks used above.
            rig.Forge.NewForChecks();
            rig.Frame(TableRig.Away);
            // All ten tools, the seven of a player plus npc, sign and guard, must be reachable
            // with no session.
            foreach (var tool in new[] { "block", "detail", "carve", "paint", "piece", "door", "floor", "npc", "sign", "guard" })
            {
                rig.Forge.ToolForChecks(tool);
                if (!string.Equals(rig.Forge.ToolNameForChecks, tool, StringComparison.OrdinalIgnoreCase))
                    return Say("    the Gamemaker lost the " + tool + " tool");
            }
            rig.Forge.ToolForChecks("block");
            var palette = rig.Forge.PaletteForChecks.ToArray();
            // With no session the block palette must still offer the three materials a player's
            // table hides.
            if (!new[] { "CLIP", "GLOW", "WATER_BLOCK" }.All(f => palette.Contains(f)))
                return Say("    the Gamemaker's palette lost the hidden wall, the hidden light or water");
            rig.Forge.FurnishForChecks(false);
            if (rig.Forge.ModeForChecks != "FurnishGround")
                return Say("    the Gamemaker can no longer furnish the ground floor");

            // a stroke is no constraint at the Portal: the cap and the pencil's moving are the bench session's,
            // never the forge's (HR48)
            var design = rig.Forge.DesignForChecks!;
            rig.Forge.ToolForChecks("block");
            rig.Forge.MaterialForChecks("WALL");
            // The same 13,824-cell stroke a player is refused must be laid whole here, with Struck
            // left at zero.
            rig.Forge.StrokeForChecks("block", new(0, 0, 0), new(47, 5, 47));
            return design.BlockCount == 13_824 && rig.Struck == 0
                   || Say($"    the Gamemaker's stroke was capped or moved a pencil ({design.BlockCount:N0} blocks, {rig.Struck} stroke(s))");
        });

        // TableShots runs after all nine checks. Nothing it does is added to bad.
        TableShots();
        return bad;
    }
}
