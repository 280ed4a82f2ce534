/*
 * Checks that the bench request handler refuses bad weapon, armour, furnishing, machine and
 * salvage orders without touching the player, and that the server sets the names and ids of made
 * pieces. Refused is the shared probe. It snapshots a player's holdings and sorted item ids,
 * applies one order, and adds a message to a shared list if the order was made, changed the
 * player, left a bench session open, or gave a refusal line missing an expected phrase. The first
 * three checks start by showing that their unedited base order is made by a qualified player, so
 * each later refusal comes from the single edit laid on top. They then print what was gathered and
 * pass only when the list is empty.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class OnlineBenchesSelfTest
{
    /// <summary>
    /// The baseline sword drawing, built from the (Copper, 8) entry, that the weapon edits and the
    /// naming check start from.
    /// </summary>
    static ItemDefinition Drawing() => Sword(new[] { (ForgeMaterial.Copper, 8) }).ToItemDefinition();

    /// <summary>
    /// Returns true when the order was not made. The failure details go into bad, and words, when
    /// given, must appear in the refusal line under ordinal comparison.
    /// </summary>
    static bool Refused(string what, Player player, BenchOrder order, List<string> bad, string words = null)
    {
        // Taken before Apply, so anything the order consumes or grants shows up as a difference.
        string before = Holdings(player);
        // Sorting by ordinal id means the later SequenceEqual compares which items are held, not
        // the order they were enumerated in.
        List<string> bag = player.CarriedAndWorn(_ => true).Select(i => i.Id).OrderBy(i => i, StringComparer.Ordinal).ToList();
        Made made = BenchRequests.Apply(player, order, Context);
        string after = Holdings(player);
        List<string> roomAfter = player.CarriedAndWorn(_ => true).Select(i => i.Id).OrderBy(i => i, StringComparer.Ordinal).ToList();
        // The else-if chain records at most one failure per order. A made order is reported only
        // as made, and a session or wording problem is only looked at once the player is shown
        // unchanged.
        if (made.Done) bad.Add(what + ": it was made (" + made.Line + ")");
        else if (after != before || !bag.SequenceEqual(roomAfter))
            bad.Add($"{what}: refused ('{made.Line}') and still changed the player:\n      {before}\n      {after}");
        else if (BenchSession.Active || BenchSession.Player != null) bad.Add(what + ": left a bench session open");
        else if (words != null && !made.Line.Contains(words, StringComparison.Ordinal))
            bad.Add($"{what}: refused, but said '{made.Line}', not {words}");
        // The callers here ignore this result and rely on bad alone.
        return !made.Done;
    }

    /// <summary>
    /// Starts the sum at 0, and each Check result below is added to it.
    /// </summary>
    static int RefusalChecks() => 0

    + Check("every order a weapon bench's rules refuse changes NOTHING - not taught, a bench shut, "
      + "short of materials, a material the Forging has not opened or the bench does not offer, a "
      + "cell off the canvas or not a cell, no blade, a loose string, a design larger than its "
      + "canvas, a piece that is not there", () =>
    {
        List<string> bad = new();
        ItemDefinition good = Drawing();
        // Every weapon edit is applied to the same good drawing, so a refusal can only come from
        // that one edit.
        BenchOrder Order(Edit edit) => EditedWeaponOrder(edit, good);
        BenchOrder base_ = BenchRequests.WeaponOrder(good, null, "");
        // If a level-50 swordsmith cannot make the unedited order, every refusal below would prove
        // nothing, so the check stops here.
        if (!BenchRequests.Apply(Swordsmith(50), base_, Context).Done)
            return Say("    FLOOR: the base order was not made by a player who may make it");
        // The player is trained for axes but the order is for a sword. The bag is stocked, so only
        // the training can cause the refusal.
        Refused("an axe-smith's order for a sword", PlayerStaging.With(Smith(40, Trainings.For(ForgeWeaponKind.Axe)),
            p => Stock(p, (ForgeMaterial.Wood, 60), (ForgeMaterial.Copper, 40))), base_, bad, "TAUGHT");
        Refused("a player who has been taught nothing at all", PlayerStaging.With(Smith(40, Array.Empty<string>()),
            p => Stock(p, (ForgeMaterial.Wood, 60), (ForgeMaterial.Copper, 40))), base_, bad, "SPEAK WITH");
        // Only 2 copper is carried against the drawing's (Copper, 8), with wood plentiful, so the
        // shortage is the one fault.
        Refused("a bag short of the copper", PlayerStaging.With(Smith(40, Trainings.For(ForgeWeaponKind.Sword)),
            p => Stock(p, (ForgeMaterial.Wood, 60), (ForgeMaterial.Copper, 2))), base_, bad, "NEEDS");
        // Forging 10 is below the 20 that copper asks for, and the expected text names that 20.
        Refused("copper before the smith's Forging has opened it", Swordsmith(10), base_, bad,
            "COPPER NEEDS FORGING 20");
        // Every cell's material is set to leather. Leather exists as a material but is not
        // offered at this bench, which is a different case from material 250 below.
        Refused("a leather sword (leather is armour's)", Swordsmith(50), Order(SetEveryCellKind), bad, "LEATHER");
        Refused("a cell off the canvas", Swordsmith(50), Order(AddFarCell), bad);
        Refused("a cell below the canvas", Swordsmith(50), Order(AddCellBelowFloor), bad);
        Refused("a material that is not one", Swordsmith(50), Order(SetFirstKindOutOfRange), bad);
        Refused("a depth layer that is not one", Swordsmith(50), Order(SetFirstPartUnknown), bad);
        Refused("a shape that is not one", Swordsmith(50), Order(SetUnknownShape), bad);
        Refused("a bench that is not one", Swordsmith(50), Order(SetBenchOutOfRange), bad);
        Refused("a sword ordered at the armour bench", Swordsmith(50), Order(SetNoBench), bad,
            "NOT WORK FOR THAT BENCH");
        Refused("a grip and no blade", Swordsmith(50), BenchRequests.WeaponOrder(
            Sword(Array.Empty<(ForgeMaterial, int)>()).ToItemDefinition(), null, ""), bad, "BLADE");
        // The sender marks the drawing overfull: its map held more than the wire may carry.
        Refused("a drawing that says it is bigger than its canvas", Swordsmith(50), Order(MarkOverfull), bad, "BIGGER");
        // A spear-trained smith brings the legacy wooden_mace id and the Mace shape, mixing an old
        // piece with a new drawing.
        Refused("a legacy mace drawn new", PlayerStaging.With(Smith(40, Trainings.For(ForgeWeaponKind.Spear)),
            p => Stock(p, (ForgeMaterial.Wood, 60))), Order((ref BenchOrder b) =>
        {
            b.BroughtId = "wooden_mace";
            b.Shape = (byte)ForgeWeaponKind.Mace;
        }), bad);
        Refused("a piece to redraw that is not there", Swordsmith(50), Order(BringMissingPiece), bad);

        Player archer = Smith(40, Trainings.For(ForgeWeaponKind.Bow));
        Stock(archer, (ForgeMaterial.Wood, 60));
        // Bench 1 is the bench the weapon orders here use.
        BenchOrder bow = new() { Work = BenchWork.Weapon, Bench = 1, Shape = (byte)ForgeWeaponKind.Bow };
        // Lays six cells at X 2, Y 8 to 13, all with Part 0 and Kind 0, so the bow has no string
        // attached to it.
        for (int y = 8; y < 14; y++) bow.Cells.Add(new() { X = 2, Y = (sbyte)y, Part = 0, Kind = 0 });
        Refused("a bow whose string is not tied to it", archer, bow, bad);

        foreach (string line in bad) Console.WriteLine("    " + line);
        return bad.Count == 0;
    })

    + Check("every order an armour bench's rules refuse changes NOTHING - not taught, short, steel "
      + "before the Forging, a block not on a shell the body can wear, none at all, a helm ordered "
      + "at the weapon bench", () =>
    {
        List<string> bad = new();
        ItemDefinition helm = Helm((ForgeMaterial.Leather, 12), (ForgeMaterial.Steel, 4)).ToItemDefinition();
        BenchOrder ArmourOrder(Edit edit) => EditedArmourOrder(edit, helm);
        // Same floor as for weapons: a level-50 armourer must be able to make the plain helm
        // before any edit is tested.
        if (!BenchRequests.Apply(Armourer(50), BenchRequests.ArmourOrder(helm, null, ""), Context).Done)
            return Say("    FLOOR: the base helm was not made by a player who may make it");
        Refused("a player taught no armour", PlayerStaging.With(Smith(40, Array.Empty<string>()),
            p => Stock(p, (ForgeMaterial.Leather, 60), (ForgeMaterial.Steel, 40))), ArmourOrder(LeaveAsIs), bad, "SPEAK WITH");
        // Training for boots does not cover a helm, so the expected text is TAUGHT, not SPEAK
        // WITH.
        Refused("a smith taught boots ordering a helm", PlayerStaging.With(Smith(40, Trainings.For(ArmourPieceKind.Boots)),
            p => Stock(p, (ForgeMaterial.Leather, 60), (ForgeMaterial.Steel, 40))), ArmourOrder(LeaveAsIs), bad, "TAUGHT");
        Refused("a bag with no steel", PlayerStaging.With(Smith(40, Trainings.For(ArmourPieceKind.Helmet)),
            p => Stock(p, (ForgeMaterial.Leather, 60))), ArmourOrder(LeaveAsIs), bad, "NEEDS");
        // The steel line is opened on its own schedule, so this names whatever it is rather than
        // a number that would have to follow the file.
        Refused("steel before the smith's Forging has opened it", Armourer(40), ArmourOrder(LeaveAsIs), bad,
            $"STEEL NEEDS FORGING {ForgeMaterials.Get(ForgeMaterial.Steel).RequiredForgingLevel}");
        // A leather block added 17 up lands where the helm has no shell to wear it.
        Refused("a block that is on no shell (inside the head)", Armourer(50), ArmourOrder(AddCellAboveForge), bad);
        Refused("a block far outside the helm", Armourer(50), ArmourOrder(AddCellFarOutside), bad);
        // A repeated cell counts as one block, so the order no longer matches its own cell list
        // and is refused.
        Refused("a block repeated (a second block in one place is one block)", Armourer(50),
            ArmourOrder(RepeatFirstCell), bad);
        Refused("a helm of no blocks", Armourer(50), ArmourOrder(ClearCells), bad);
        Refused("a piece that is not a piece of armour", Armourer(50), ArmourOrder(SetAnotherUnknownShape), bad);
        Refused("a leg-side that is not one", Armourer(50), ArmourOrder(SetFirstPartUnknown), bad);
        Refused("a helm ordered at the weapon bench", Armourer(50), ArmourOrder(SetFirstBench), bad,
            "NOT WORK FOR THAT BENCH");
        // A drawing the sender marks overfull held more than the wire may carry, and the helm is
        // refused whole.
        Refused("a wire-sized drawing", Armourer(50), ArmourOrder(MarkOverfull), bad, "BIGGER");
        foreach (string line in bad) Console.WriteLine("    " + line);
        return bad.Count == 0;
    })

    + Check("every order a furnishing's, a machine's or a salvage's rules refuse changes NOTHING - a "
      + "game's own id (a furnishing, a bench, a machine, the gunship), a block the carpenter does not "
      + "paint, a cell off the canvas, a block repeated, no blocks, no name; salvage of a piece that is "
      + "not there", () =>
    {
        List<string> bad = new();
        Player f = BasicCarpenter();
        BenchOrder base_ = StoolOrder();
        // Proves that a fresh carpenter can make the plain stool, so each later refusal comes from
        // its edit alone.
        if (!BenchRequests.Apply(f, base_, Context).Done)
            return Say("    FLOOR: the base stool was not made by a carpenter who may make it");
        // A workbench id would rewrite a game's own piece of furniture, which no player may do.
        string gamesAsset = GameAssets.Value.FirstOrDefault(n => !AssetBlueprint.IsSecondStateId(n)) ?? "chest_wood";
        Refused("a furnishing wearing the id of one of the game's", BasicCarpenter(),
            StoolOrder(DesignedAs(gamesAsset)), bad, "GAME");
        Refused("a furnishing wearing the id of a workbench", BasicCarpenter(),
            StoolOrder(NameWeaponBenchDesign), bad, "GAME");
        Refused("a block the carpenter does not paint (a crate of produce)", BasicCarpenter(),
            StoolOrder(SetFirstKindForeign), bad);
        Refused("a block that is not one", BasicCarpenter(), StoolOrder(SetFirstKindUnset), bad);
        // The canvas is 32 across, so X runs from 0 to 31 and 40 lies off it.
        Refused("a cell off the canvas (the canvas is 32 across)", BasicCarpenter(),
            StoolOrder(AddDistantCell), bad);
        Refused("a block repeated", BasicCarpenter(), StoolOrder(RepeatFirstCell), bad);
        Refused("no blocks", BasicCarpenter(), StoolOrder(ClearCells), bad);
        Refused("no name", BasicCarpenter(), StoolOrder(SetBlankName), bad);
        // Gating is the carpentry's own training, not a tolerance to smithing.
        Refused("a furnishing for a player taught no carpentry", PlayerStaging.With(Smith(0, Array.Empty<string>()),
            p => Stock(p, (ForgeMaterial.Wood, 30))), StoolOrder(), bad, "SPEAK WITH");
        // Twelve stone blocks in a row lie on the canvas and repeat no cell, so the only thing
        // wrong is the stone they cost past the ten carried.
        Refused("a furnishing that costs more stone than they carry", BasicCarpenter(),
            StoolOrder(AddRowOfTwelve), bad, "NEEDS");

        // A second floor, for machines: the plain car must be made before its edits are tested.
        Player w = BasicWright();
        if (!BenchRequests.Apply(w, CarOrder(), Context).Done)
            return Say("    FLOOR: the base car was not made by a wright who may make it");
        Refused("a machine wearing the world boss's gunship id", BasicWright(),
            CarOrder(NameWarbirdDesign), bad, "GAME");
        Refused("a machine wearing the name of a kind", BasicWright(),
            CarOrder(NameCarDesign), bad, "GAME");
        // SetOtherShape turns the order into a plane, which this wright was not taught.
        Refused("a machine of a kind the player was not taught (a plane)", BasicWright(),
            CarOrder(SetOtherShape), bad, "TAUGHT");
        Refused("a machine built of a block the brush does not lay", BasicWright(),
            CarOrder(SetFirstKindForeign), bad);
        // The car keeps its six cells, so the order is not refused for being empty. The negative X
        // must be what causes the refusal.
        Refused("a machine with a negative cell", BasicWright(),
            CarOrder(AddCellLeftOfOrigin), bad);
        Refused("a machine with a repeated cell", BasicWright(),
            CarOrder(RepeatFirstCell), bad);

        // A sword-trained smith with nothing stocked, so a salvage can only be refused for its own
        // fields.
        Player salvager = Smith(40, Trainings.For(ForgeWeaponKind.Sword));
        // Square 9 holds nothing for this player, even though an iron_sword is named as brought.
        BenchOrder salvage = new() { Work = BenchWork.Salvage, Bench = 1, From = 9, BroughtId = "iron_sword" };
        Refused("a salvage of a square with nothing in it", salvager, salvage, bad);
        // Slot 200 on the worn side is not a worn slot.
        Refused("a salvage of a worn slot that is not one", salvager,
            new() { Work = BenchWork.Salvage, Bench = 0, Slot = 200, BroughtId = "x" }, bad);
        // Bench 2 is the carpenter's, and salvage is not accepted there.
        Refused("a salvage ordered at the carpenter's", salvager,
            new() { Work = BenchWork.Salvage, Bench = 2, From = 9, BroughtId = "x" }, bad, "NOT WORK FOR THAT BENCH");

        foreach (string line in bad) Console.WriteLine("    " + line);
        return bad.Count == 0;
    })

    + Check("a piece's name and id are the server's to make: a name of control characters and four "
      + "hundred letters is cleaned and cut, and two different swords called alike get different ids "
      + "while one drawing always gets the same", () =>
    {
        // An id is pasted into a message and shown on a tooltip: a control character in it would
        // be on every client.
        BenchOrder order = BenchRequests.WeaponOrder(Drawing(), null, "");
        // A bell, a tab and a line break are mixed into the name, followed by 400 x's, so both the
        // cleaning and the length cut must act.
        order.Name = "\u0007Moon\tBlade\r\n" + new string('x', 400);
        Made made = BenchRequests.Apply(Swordsmith(50), order, Context);
        if (!made.Done) return Say("    " + made.Line);
        string name = made.Item.Name;
        // The kept name must be at most 22 characters and contain no control characters.
        if (name.Length > 22 || name.Any(char.IsControl)) return Say($"    the name came out '{name}'");

        // Adds (Iron, 3) to the drawing, so this sword differs from the first only in what it is
        // made of.
        BenchOrder second = BenchRequests.WeaponOrder(Sword(new[] { (ForgeMaterial.Copper, 8), (ForgeMaterial.Iron, 3) })
            .ToItemDefinition(), null, "");
        // The name is identical, so any difference in id can only come from the drawing.
        second.Name = order.Name;
        // The same order is applied twice by two fresh smiths, and the two ids must match.
        ItemDefinition one = BenchRequests.Apply(Swordsmith(50), order, Context).Item;
        ItemDefinition two = BenchRequests.Apply(Swordsmith(50), order, Context).Item;
        ItemDefinition other = BenchRequests.Apply(Swordsmith(50), second, Context).Item;
        // Loads the shipped item content so the check can confirm a made id does not reuse an
        // existing one.
        ItemDatabase loaded = new(Path.Combine(Paths.ContentRoot, "items"), false);
        loaded.Load();
        // Passes only when all of these hold. Repeated drawings give the same id and a different
        // drawing gives a different one. The id is not in the shipped content, is between 9 and 39
        // characters long, and contains only ASCII letters, digits and underscores.
        if (one.Id == two.Id && one.Id != other.Id && loaded.Find(one.Id) == null
            && one.Id.Length is > 8 and < 40 && one.Id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '_'))
            return true;
        return Say($"    ids '{one.Id}' '{two.Id}' '{other.Id}'");
    })
    ;
}
