using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A speed set in the Portal on the sword in the hand reaches that sword and the spare of the same
    /// item, and it turns into a faster swing. The player's own sword under the same name keeps its
    /// speed. A speed nobody set still stops at the ceiling.
    /// </summary>
    private static bool NumbersSword()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "belnozo_numbers_" + Guid.NewGuid());
        try
        {
            var items = new ItemDatabase(Path.Combine(tmp, "items"), seedDerived: false);
            items.Save(NumbersSword("numbers_sword", 10));
            items.Load();

            var player = new Player();
            var hand = items.Find("numbers_sword")!.Clone();
            var spare = items.Find("numbers_sword")!.Clone();
            // a sword of the player's own under the same name, made at another speed
            var beside = NumbersSword("numbers_sword", 14);
            player.EquipDirect(hand);
            player.Inventory.TryAdd(spare);
            player.Inventory.TryAdd(beside);

            float before = hand.Stat(StatKind.AttackSpeed);
            float beside10 = beside.Stat(StatKind.AttackSpeed);
            float? freeBackswing = NumbersSwing(player);

            var portal = new Portal(items, new UiRenderer());
            // The Portal's save must be routed back to the player; without this handler the edit
            // lands only in the database and the held copies never change.
            portal.Saved += authored => player.FollowAuthored(authored);
            // Opens the equipped instance itself, so the edit is tied to that sword and its spare
            // rather than to every item sharing the name.
            portal.Open(player.Equipment.MainHand);
            portal.CurrentForChecks.Override(StatKind.AttackSpeed, 0.5f);
            portal.SaveForChecks();

            float? slow = NumbersSwing(player);

            // a speed nobody set stops at the ceiling
            var ceiling = CombatTuning.Current;
            // A 0.5/s speed means a 2 s swing before scaling; the check below demands this sits at
            // least 0.1 s above the ceiling, so the clamp to the ceiling is observable.
            float atFiveHz = 2f * ceiling.SwingSpeedScale;
            var wobbler = new Player();
            var cold = items.Find("numbers_sword")!.Clone();
            // Unpinned first so the 0.5/s is an ordinary stat rather than a set speed; this sword
            // is equipped on a separate player so the Portal edit cannot reach it.
            cold.UnpinAll(); cold.SetStat(StatKind.AttackSpeed, 0.5f);
            wobbler.Equipment.Equip(cold);
            float? wobble = NumbersSwing(wobbler);

            // Baseline guards: the unedited sword must swing freely (its scaled duration above the
            // minimum blow), match min(ceiling, scaled 1/speed), and the unpinned 0.5/s sword must
            // be clamped to the ceiling. If any fails, the later comparison would prove nothing.
            if (!(player.Equipment.MainHand == hand && freeBackswing != null
                && 1f / before * ceiling.SwingSpeedScale > ceiling.MinBlowSeconds + 0.01f
                && Near(freeBackswing.Value, MathF.Min(ceiling.MaxSwingDurationSeconds,
                    1f / before * ceiling.SwingSpeedScale))
                && atFiveHz > ceiling.MaxSwingDurationSeconds + 0.1f
                && wobble != null && Near(wobble.Value, ceiling.MaxSwingDurationSeconds)))
            {
                Console.WriteLine($"    FLOOR: in hand {player.Equipment.MainHand == hand}, swung "
                    + $"{freeBackswing?.ToString("0.00") ?? "not at all"} at {before:0.##}/s, a speed nobody set swung "
                    + $"{wobble?.ToString("0.00") ?? "not at all"} against a ceiling of {ceiling.MaxSwingDurationSeconds:0.00}");
                return false;
            }

            bool inHand = hand.IsPinned(StatKind.AttackSpeed) && Near(hand.Stat(StatKind.AttackSpeed), 0.5f)
                                                              && Near(player.Equipment.Totals[StatKind.AttackSpeed], 0.5f);
            bool onTheSpare = spare.IsPinned(StatKind.AttackSpeed) && Near(spare.Stat(StatKind.AttackSpeed), 0.5f);
            // The pinned 0.5/s speed must escape the ceiling and swing for the full unclamped 2 ×
            // SwingSpeedScale seconds, longer than the freeBackswing baseline.
            bool fasterSwing = slow is { } d && Near(d, atFiveHz);
            // The player's own sword shares the item name but was not cloned from the database, so
            // it must gain no pinned stats and keep the speed it was made with.
            bool untouched = beside.PinnedStats.Count == 0 && Near(beside.Stat(StatKind.AttackSpeed), beside10);
            if (inHand && onTheSpare && fasterSwing && untouched)
            {
                Console.WriteLine($"    set to {0.5f}/s in the Portal: the sword in the hand went from a "
                    + $"{freeBackswing:0.00} s swing to {slow:0.00} s (the ceiling is {ceiling.MaxSwingDurationSeconds:0.00} s, "
                    + $"and a speed nobody set still stops there); the spare took it, the player's own sword under the same name "
                    + $"kept {beside10:0.##}/s");
                return true;
            }

            Console.WriteLine($"    set to {0.5f}/s: the hand's copy reads {hand.Stat(StatKind.AttackSpeed):0.##}/s (set: {hand.IsPinned(StatKind.AttackSpeed)}), "
                + $"combat reads {player.Equipment.Totals[StatKind.AttackSpeed]:0.##}/s, it swung {slow?.ToString("0.00") ?? "not at all"} s not {atFiveHz:0.00}; "
                + $"the spare reads {spare.Stat(StatKind.AttackSpeed):0.##}/s; the player's own sword reads "
                + $"{beside.Stat(StatKind.AttackSpeed):0.##}/s with {beside.PinnedStats.Count} set, made at {beside10:0.##}/s");
            return false;
        }
        finally
        {
            // Cleanup failures are ignored so a locked temp folder cannot turn a passing check
            // into an exception.
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>
    /// The GENDER row turns a friend into a woman. The change is heard as her hum, and it travels
    /// from the forge screen to the mob's own entry on disk.
    /// </summary>
    private static bool GenderForge()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "belnozo_gender_forge_" + Guid.NewGuid());
        var played = new PlayedNames();
        // Sfx.Override is process-wide; it is captured here and restored in finally so later
        // checks hear the real sound output again.
        var originalSound = Sfx.Override;
        try
        {
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var mobs = new MobDatabase(Path.Combine(tmp, "mobs"));
            mobs.Load();
            var items = new ItemDatabase(Path.Combine(tmp, "items"), seedDerived: true);
            items.Load();
            var types = new NpcTypeDatabase(Path.Combine(tmp, "npc-types"));
            types.Load();
            Hairstyles.Load(Paths.Hairstyles);

            // Needs a friendly NPC with at least one cell; a hostile or empty mob would not
            // exercise the person forge path.
            var friend = mobs.All.FirstOrDefault(m => m.IsNpc && !m.Hostile && m.Cells.Count > 0);
            if (friend == null) return NotSo("the seeded library holds no friendly person to put on the bench");

            var forge = new MobForgeScreen(widgets, mobs, items, types);
            forge.OpenForChecks(friend);
            var row = GenderRow(forge, widgets);
            if (row is not { } chooser || chooser.Item1 != "MALE")
                return NotSo("a person from the seeded library is not shown as MALE on a GENDER row ("
                    + (GenderRow(forge, widgets)?.Item1 ?? "no row") + ")");

            // Arrows are the field's own language: turn it to woman with one press.
            Sfx.Override = played;
            if (!widgets.Click(chooser.Item2))
                return NotSo("the GENDER row's arrow is not where it is drawn");
            if (forge.StatsForChecks.Gender != Gender.Female || GenderRow(forge, widgets)?.Item1 != "FEMALE")
                return NotSo($"pressing the arrow left them {forge.StatsForChecks.Gender}, "
                    + $"shown as {GenderRow(forge, widgets)?.Item1}");

            // The expected name is built by Babble.Sound for the female hum, so the check follows
            // whatever naming that method uses.
            if (!played.Names.Contains(Babble.Sound("hum", Gender.Female)))
                return NotSo("turning a friend into a woman was heard as: "
                    + string.Join(", ", played.Names) + " - not her hum");

            // The save is the other half of it.
            var saved = forge.SaveForChecks();
            if (saved is null || saved.Gender != Gender.Female)
                return NotSo("saving at the forge did not keep her a woman");
            // A second database read fresh from the same folder proves the gender reached disk,
            // not just the in-memory copy returned by the save.
            var reloaded = new MobDatabase(Path.Combine(tmp, "mobs"));
            reloaded.Load();
            saved = reloaded.Find(friend.Id);
            if (saved is null || saved.Gender != Gender.Female)
                return NotSo("the saved design came back off the disk a man");
            return true;
        }
        finally
        {
            Sfx.Override = originalSound;
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>
    /// Legs and boots are built on two boxes, one per leg, and each is the box the villager body gives
    /// that leg. A helmet and a chest are built on one.
    /// </summary>
    private static bool TwoLegsAreTwoBoxesAndTheGapBetweenThemIsNeverArmour()
    {
        var boxes = VillagerBodies.LimbBoxesForChecks;
        foreach (var piece in new[] { ArmourPieceKind.Legs, ArmourPieceKind.Boots })
        {
            var design = new ArmourForgeDesign(piece);
            if (!design.IsTwoSided || design.Sides.Count != 2
                || !design.Sides.Contains(ArmourSide.Left) || !design.Sides.Contains(ArmourSide.Right))
            {
                Console.WriteLine($"    {piece} is built on {design.Sides.Count} box(es), not one per leg");
                return false;
            }

            // Both moulds come from the body itself, not from restating what the file says.
            bool foot = piece == ArmourPieceKind.Boots;
            var bodies = new (ArmourSide Side, VillagerBodies.Part Part)[]
            {
                (ArmourSide.Left, VillagerBodies.Part.LegLeft),
                (ArmourSide.Right, VillagerBodies.Part.LegRight),
            };
            foreach (var (side, part) in bodies)
            {
                // Boots use the limb box whose third value is 0 and legs the one whose third value
                // is not; Single throws if the body holds no such box or more than one, which
                // would fail the check loudly.
                var fresh = boxes.Single(l => l.Item1 == part && l.Item2[2] == 0 == foot).Item2;
                var mine = design.BodyOf(side);
                // The box is compared field by field against the six numbers the body gives, in
                // the same order as the tuple.
                if (mine != (fresh[0], fresh[1], fresh[2], fresh[3], fresh[4], fresh[5]))
                {
                    Console.WriteLine($"    the {side} {piece} box is {mine} and the body's own is " +
                        $"({string.Join(", ", fresh)})");
                    return false;
                }
            }
        }

        // A helmet and a chest have one box each.
        foreach (var piece in new[] { ArmourPieceKind.Helmet, ArmourPieceKind.Chest })
        {
            var design = new ArmourForgeDesign(piece);
            // Single-box pieces must report Left as their only side; Single also throws if more
            // than one side is listed.
            if (design.IsTwoSided || design.Sides.Single() != ArmourSide.Left)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Legs and boots stand either side of a gap at x = 0, inside the piece's one box. The gap is the
    /// first shell of both legs, takes a block from each side, refuses a second one, and keeps both
    /// through a save.
    /// </summary>
    private static bool GapBetweenLegsHoldsWhileTheyWalk()
    {
        foreach (var piece in new[] { ArmourPieceKind.Legs, ArmourPieceKind.Boots })
        {
            var design = new ArmourForgeDesign(piece);
            var body = design.BodyOf(ArmourSide.Left);
            var right = design.BodyOf(ArmourSide.Right);
            // Integer midpoint of the leg box, e.g. MinY 0 and MaxY 5 gives y = 2, so the probed
            // cell lies inside both legs' height and depth.
            int y = (body.MinY + body.MaxY) / 2;
            int z = (body.MinZ + body.MaxZ) / 2;
            // The left leg must end at x = -1 and the right begin at x = 1, leaving exactly the
            // column x = 0 between them.
            if (body.MaxX != -1 || right.MinX != 1)
            {
                Console.WriteLine($"    the {piece} legs stand at x ..{body.MaxX} and {right.MinX}.., not either side of a gap at 0");
                return false;
            }

            (int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) legBox = ArmourForgeDesign.BodyBox(piece);
            // The gap cell must fall inside the piece's combined box; otherwise the shell and
            // placement checks below would test a cell outside the design.
            if (legBox.MinX > 0 || legBox.MaxX < 0 || legBox.MinY > y || legBox.MaxY < y
                || legBox.MinZ > z || legBox.MaxZ < z)
            {
                Console.WriteLine($"    the gap at (0, {y}, {z}) was never inside the one box, so this proves nothing");
                return false;
            }

            if (design.LayerOf(ArmourSide.Left, 0, y, z) != 0
                || design.LayerOf(ArmourSide.Right, 0, y, z) != 0)
            {
                Console.WriteLine($"    the gap at (0, {y}, {z}) is shell {design.LayerOf(ArmourSide.Left, 0, y, z)} " +
                    $"of the left {piece} and {design.LayerOf(ArmourSide.Right, 0, y, z)} of the right, not the first of each");
                return false;
            }

            // A block from each side goes into the gap, and both survive a save.
            if (!design.TryPlace(ArmourSide.Left, 0, y, z, ForgeMaterial.Iron)
                || !design.TryPlace(ArmourSide.Right, 0, y, z, ForgeMaterial.Leather))
            {
                Console.WriteLine($"    the {piece} refused a block between the legs on one side or the other");
                return false;
            }
            // Two blocks sharing one cell must both be counted and kept apart by side, iron on the
            // left and leather on the right.
            if (design.BlockCount() != 2
                || design.At(ArmourSide.Left, 0, y, z) != ForgeMaterial.Iron
                || design.At(ArmourSide.Right, 0, y, z) != ForgeMaterial.Leather)
            {
                Console.WriteLine($"    two blocks laid between the {piece} legs came back as {design.BlockCount()}");
                return false;
            }
            // The gap cell already holds a left block, so a second left placement there must be
            // refused.
            if (design.TryPlace(ArmourSide.Left, 0, y, z, ForgeMaterial.Steel))
                return false;
            var saved = new ArmourForgeDesign(design.ToBlueprint());
            if (saved.At(ArmourSide.Left, 0, y, z) != ForgeMaterial.Iron
                || saved.At(ArmourSide.Right, 0, y, z) != ForgeMaterial.Leather)
            {
                Console.WriteLine($"    the {piece}'s two blocks between the legs did not survive a save");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The left leg's shells run out across the right leg's box. At x = 0 to 3, the cell is the left
    /// leg's shell of that number, and each one takes a block. After that, the right leg's cell at
    /// x = 2 can no longer be edited.
    /// </summary>
    private static bool RoomsTellEachOtherTheirPlacesWhileTheyMove()
    {
        foreach (var piece in new[] { ArmourPieceKind.Legs, ArmourPieceKind.Boots })
        {
            var design = new ArmourForgeDesign(piece);
            var body = design.BodyOf(ArmourSide.Right);
            int y = (body.MinY + body.MaxY) / 2;
            int z = (body.MinZ + body.MaxZ) / 2;

            // Shell number equals x here: the left leg's first shell is the gap at 0, and each
            // step to the right is one shell further out, reaching into the right leg's box up to
            // x = 3.
            for (int shell = 0; shell < 4; shell++)
            {
                if (design.LayerOf(ArmourSide.Left, shell, y, z) != shell)
                {
                    Console.WriteLine($"    ({shell}, {y}, {z}) is shell {design.LayerOf(ArmourSide.Left, shell, y, z)} of the " +
                        $"left {piece}, not {shell}");
                    return false;
                }
                if (!design.TryPlace(ArmourSide.Left, shell, y, z, ForgeMaterial.Steel))
                {
                    Console.WriteLine($"    the left {piece} refused its shell {shell + 1} at ({shell}, {y}, {z}), inside the right leg");
                    return false;
                }
            }
            // Once the left leg's shells occupy x = 0 to 3, the right leg's cell at x = 2 must be
            // locked.
            if (design.IsEditable(ArmourSide.Right, 2, y, z))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The right leg's outer shell is held up only by its own inner block, never by the left leg's.
    /// Removing that inner block takes the outer one with it and leaves the left leg's block standing.
    /// </summary>
    private static bool ShellsComeOutFromTheInsideAndOnlyWhilePhysicsBackItUp()
    {
        var design = new ArmourForgeDesign(ArmourPieceKind.Legs);
        var body = design.BodyOf(ArmourSide.Right);
        int y = (body.MinY + body.MaxY) / 2;
        int z = (body.MinZ + body.MaxZ) / 2;

        // For the right leg, x = -1 lies one beyond the gap, so it is its second shell, numbered
        // 1.
        if (design.LayerOf(ArmourSide.Right, -1, y, z) != 1) return false;
        design.TryPlace(ArmourSide.Left, 0, y, z, ForgeMaterial.Iron);
        // A left-leg block at the gap must not count as support for the right leg's outer shell.
        if (design.CanPlace(ArmourSide.Right, -1, y, z))
        {
            Console.WriteLine("    the right leg's outer shell was held up by a block of the LEFT leg's");
            return false;
        }

        if (!design.TryPlace(ArmourSide.Right, 0, y, z, ForgeMaterial.Iron)
            || !design.TryPlace(ArmourSide.Right, -1, y, z, ForgeMaterial.Iron))
        {
            return false;
        }
        // Removing the inner support must cascade to the outer block alone and report exactly that
        // one cell; the left leg's block in the same cell stays.
        if (!design.TryRemove(ArmourSide.Right, 0, y, z, out var gone))
            return false;
        if (gone.Count != 1 || gone[0] != (-1, y, z)
            || design.At(ArmourSide.Right, -1, y, z) != null
            || design.At(ArmourSide.Left, 0, y, z) != ForgeMaterial.Iron)
        {
            Console.WriteLine($"    removing the right leg's inner block took {gone.Count} with it and left the " +
                $"left leg's {(design.At(ArmourSide.Left, 0, y, z) is null ? "gone" : "standing")}");
            return false;
        }
        return true;
    }

    /// <summary>Draws the person forge and reads its GENDER row: the value shown, and the middle of
    /// the row's forward arrow, where a press turns it. Null when no such row is drawn.</summary>
    private static (string Value, Vector2 Arrow)? GenderRow(MobForgeScreen forge, Widgets widgets)
    {
        widgets.Ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new Vector2(-1f, -1f));
        forge.Draw(TalkWidth, TalkHeight);
        var written = ReadBack(widgets.Ui);
        var label = written.FirstOrDefault(w => w.Text == "GENDER");
        if (label.Text == null) return null;
        var row = written.Where(w => w.X > label.X && MathF.Abs(w.Y - label.Y) < 16f).ToList();
        var value = row.FirstOrDefault(w => w.Text is "MALE" or "FEMALE");
        var arrow = row.FirstOrDefault(w => w.Text.EndsWith('>'));
        if (value.Text == null || arrow.Text == null) return null;
        // The arrow is the run's last glyph, five wide and seven high at its scale.
        float x = arrow.X + (arrow.Text.Length - 1) * 6 * arrow.Scale + 2.5f * arrow.Scale;
        return (value.Text, new Vector2(x, arrow.Y + 3.5f * arrow.Scale));
    }
}
