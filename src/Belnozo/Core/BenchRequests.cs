using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The bench's half of the contract, in plain rules with no network and no savegame:
/// a client's claim about what they want made is checked against what the bench actually has
/// on hand, and only then is it made.
/// </summary>
public static class BenchRequests
{
    // The host's words for a refusal.
    public const string Short = "YOU ARE SHORT OF MATERIALS FOR THAT";
    public const string BadDesign = "THAT DESIGN CANNOT BE MADE";
    public const string TooBig = "THAT DESIGN IS BIGGER THAN ITS CANVAS";
    public const string NoBlade = "ADD AT LEAST ONE BLADE BLOCK";
    public const string NoBlocks = "ADD AT LEAST ONE BLOCK";
    public const string LooseString = "TIE BOTH STRING ENDS TO THE BOW";
    public const string NotThere = "THAT BENCH IS NOT HERE";
    public const string NotTheBench = "THAT IS NOT WORK FOR THAT BENCH";
    public const string NoSalvage = "YOU HAVE NOT LEARNED TO SALVAGE YET";
    public const string NothingToSalvage = "THERE IS NOTHING TO SALVAGE IN THAT";
    public const string GivesNothing = "TOO SMALL - NOTHING WOULD COME BACK, SO IT STAYS";
    public const string TakenAlready = "THAT NAME IS TAKEN BY THE GAME";
    public const string NoSuchLesson = "NO ONE TEACHES THAT";
    public const string Untaught = "YOU HAVE NOT BEEN TAUGHT TO MAKE THAT";
    // The longest name a bench accepts.
    public const int MaxName = 22;
    public const string NoRoomForMachines = "THE WRIGHT CAN KEEP NO MORE DRAWINGS";

    /// <summary>
    /// The words a refused order comes back with. A sentence the server chose always speaks;
    /// otherwise the outcome decides.
    /// </summary>
    public static string Words(ItemOutcome outcome, string line = "")
    {
        // A sentence the server chose wins over the outcome's stock words. An unknown outcome with
        // no sentence gives an empty string.
        if (!string.IsNullOrEmpty(line)) return line;
        return outcome switch
        {
            ItemOutcome.TooFast => "SLOW DOWN",
            ItemOutcome.NotNow => "NOT NOW",
            ItemOutcome.Stale => "THAT IS NOT WHERE YOU LEFT IT",
            ItemOutcome.Refused => "THAT CANNOT BE DONE",
            _ => "",
        };
    }

    /// <summary>Names on the wire are printable hand-writing, however long the sender made them.</summary>
    public static string CleanName(string name)
    {
        // Empty or blank names come back empty; callers treat that as "keep the name it has" or as
        // a refusal.
        if (string.IsNullOrWhiteSpace(name)) return "";
        var builder = new System.Text.StringBuilder();
        foreach (char c in name)
        {
            // Control characters and lone surrogate halves are dropped rather than cut at, so a
            // name can never hold half a character.
            if (char.IsControl(c) || char.IsSurrogate(c)) continue;
            // The cap counts kept characters only. The trim runs afterwards, so a padded name can
            // come back shorter than MaxName.
            if (builder.Length >= MaxName) break;
            builder.Append(c);
        }
        return builder.ToString().Trim();
    }

    // An id that has to be a search path can only ever be what it claims to be: a short run of
    // letters, digits and dashes - never "../" or "C:\" or a nested folder.
    public static string CleanId(string id)
    {
        var builder = new System.Text.StringBuilder();
        // A null id counts as empty. Letters are lowered before filtering, so "Boat-1" keeps all
        // of itself as "boat-1", while "../Boat" becomes "boat".
        foreach (char c in (id ?? "").Trim().ToLowerInvariant())
        {
            // At most 48 characters are kept; MachineId and MintId keep their ids inside the same
            // length.
            if (builder.Length >= 48) break;
            if (c is >= 'a' and <= 'z' || c is >= '0' and <= '9' || c is '_' or '-') builder.Append(c);
        }
        // Leading and trailing underscores and dashes are stripped, so an id of only those
        // characters comes back empty and is refused.
        return builder.ToString().Trim('_', '-');
    }

    /// <summary>
    /// What the maker receives: the materials consumed, the receipt line, the XP it earned and
    /// whether the item was dropped at the player's feet, the bag being full.
    /// </summary>
    public sealed record Handed(
        List<(ForgeMaterial Kind, int Wanted, int Kept)> Spent,
        string Bill,
        int Xp,
        bool Spilled);

    /// <summary>Hands a finished item over and says what it cost. Null when the draft turned out to be short.</summary>
    public static Handed HandOver(Player player, ItemDefinition made, PlayXpRules rules, int blocks = 0)
    {
        // This is read before the hand-over report runs, so the XP is worked out from the ledger
        // as the order began.
        bool saving = BenchSession.Ledger.Brought;
        // When the report has nothing to give, the draft was short and the whole hand-over is
        // null.
        if (BenchSession.HandOverReport(player, made) is not (var spent, var spilled))
            return null;
        string bill = BillText(spent);
        return new Handed(spent, bill, PlayXp.ForCraft(rules, made, spent.Select(line => line.Material), saving, blocks), spilled);
    }

    /// <summary>The receipt line the maker reads, bill and all; the XP rides after it once it lands.</summary>
    public static string Say(ItemDefinition made, Handed handed) => Line(made, handed.Bill, handed.Xp);

    /// <summary>The hand-over's bill as its short receipt: "1 STONE, 2 OAK".</summary>
    public static string BillText(IEnumerable<(ForgeMaterial Kind, int Wanted, int Kept)> spent)
        => string.Join(", ", spent.Select(line => $"{line.Wanted} {ForgeMaterials.Get(line.Kind).Display.ToUpperInvariant()}"));

    /// <summary>The receipt for an order that never touched the square: a create, or a getting back.</summary>
    public static string Stowed(string name, bool inBag, int xp)
        => (inBag ? name.ToUpperInvariant() + " IN YOUR BAG" : name.ToUpperInvariant() + " AT YOUR FEET - YOUR BAG IS FULL") + XpSuffix(xp);

    public static string Line(ItemDefinition made, string bill, int xp)
        => (bill.Length > 0 ? made.Name.ToUpperInvariant() + " - " + bill : made.Name.ToUpperInvariant()) + XpSuffix(xp);

    /// <summary>The suffix that says what a hand earned; nothing at all when nothing was earned.</summary>
    public static string XpSuffix(int xp) => xp > 0 ? $" - +{xp} XP" : "";

    public static string SalvageLine(int bagged, int dropped)
        => dropped <= 0 ? $"{bagged} BLOCKS BACK" : $"{bagged} BLOCKS BACK - {dropped} AT YOUR FEET, YOUR BAG IS FULL";

    /// <summary>What the shortfall means, hand by hand.</summary>
    public static string Missing(BenchLedger ledger)
    {
        // Only the first short material is reported. Wanting 5 oak with 2 on hand reads "NEEDS 3
        // OAK".
        foreach (var (kind, wanted, have) in ledger.Bill())
            if (wanted > have)
                return $"NEEDS {wanted - have} {ForgeMaterials.Get(kind).Display.ToUpperInvariant()}";
        return "";
    }

    /// <summary>A hand-over that comes up short reads as the bench said it at the time.</summary>
    private static Made ShortOf(BenchLedger ledger)
    {
        string missing = Missing(ledger);
        return Made.No(missing.Length > 0 ? $"{Short} - {missing}" : Short, ItemOutcome.Refused);
    }

    public static Made Apply(Player player, in BenchOrder order, BenchContext context)
    {
        // The byte from the wire is checked against BenchKind before it is used as one, so an
        // unknown bench never reaches the switch.
        if (!Enum.IsDefined(typeof(BenchKind), (BenchKind)order.Bench))
            return Made.No(NotThere, ItemOutcome.Refused);
        var bench = (BenchKind)order.Bench;
        // Lessons are never placed as bench orders; they go through Teach, so one arriving here is
        // refused.
        if (order.Work is BenchWork.Lesson)
            return Made.No(NoSuchLesson, ItemOutcome.Refused);
        // The work has to be a known kind and belong to this bench; salvage is the only work two
        // benches share.
        if (!Enum.IsDefined(typeof(BenchWork), order.Work) || !BenchFor(order.Work, bench))
            return Made.No(NotTheBench, ItemOutcome.Refused);
        // A bench that is shut says so before the drawing is even looked at.
        if (!Trainings.BenchOpen(bench, player))
            return Made.No(Trainings.ShutMessage(bench), ItemOutcome.Refused);

        // The bench stays stood at until the chosen work returns; every forge, craft and salvage
        // below runs inside this scope.
        using var stood = BenchSession.Stand(bench, player);
        return order.Work switch
        {
            BenchWork.Weapon => ForgeWeapon(player, order, context),
            BenchWork.Armour => ForgeArmour(player, order, context),
            BenchWork.Asset => CraftAsset(player, order, context),
            BenchWork.Machine => CraftMachine(player, order, context),
            _ => Break(player, order),
        };
    }

    public static bool BenchFor(BenchWork work, BenchKind bench) => work switch
    {
        BenchWork.Weapon => bench is BenchKind.Weapon,
        BenchWork.Armour => bench is BenchKind.Armour,
        BenchWork.Asset => bench is BenchKind.Carpenter,
        BenchWork.Machine => bench is BenchKind.Vehicle,
        BenchWork.Salvage => bench is BenchKind.Armour or BenchKind.Weapon,
        _ => false,
    };

    // ----- what the host makes, in the client's own words

    private static Made ForgeWeapon(Player player, in BenchOrder order, BenchContext context)
    {
        if (order.Overfull)
            return Made.No(TooBig, ItemOutcome.Refused);
        if (!Enum.IsDefined(typeof(ForgeWeaponKind), (ForgeWeaponKind)order.Shape))
            return Made.No(BadDesign, ItemOutcome.Refused);
        var kind = (ForgeWeaponKind)order.Shape;

        ItemDefinition brought = null;
        // A piece counts as brought when it has a square index or a slot other than 255; 255 in
        // Slot with a negative From means nothing was brought.
        if (order.From >= 0 || order.Slot != 255)
        {
            brought = new BenchPiece(order.From, order.Slot, order.BroughtId, "").In(player);
            // The piece the client named is no longer where it said, so the order is stale rather
            // than refused.
            if (brought == null) return Made.Stale;
            // A brought piece can only be redrawn as the same weapon kind it already is.
            if (brought.Forge == null || brought.Forge.Kind != kind)
                return Made.No(BadDesign, ItemOutcome.Refused);
        }
        // A mace is never drawn from nothing: only one brought to the bench is reworked.
        if (brought == null && kind == ForgeWeaponKind.Mace)
            return Made.No(BadDesign, ItemOutcome.Refused);

        var grid = ForgeDesign.GridOf(kind);
        // Only a bow carries a string trim; every other kind has it forced to zero.
        var blueprint = new ForgeBlueprint { Kind = kind, Width = grid.Width, Height = grid.Height, StringTrim = kind == ForgeWeaponKind.Bow ? order.Trim : 0 };
        foreach (var cell in order.Cells)
        {
            if (!Enum.IsDefined(typeof(ForgeLayer), (ForgeLayer)cell.Part) || !Enum.IsDefined(typeof(ForgeMaterial), (ForgeMaterial)cell.Kind))
                return Made.No(BadDesign, ItemOutcome.Refused);
            // A cell off the kind's grid makes the whole draft too big; no cell is quietly
            // dropped.
            if (cell.X < 0 || cell.X >= grid.Width || cell.Y < 0 || cell.Y >= grid.Height)
                return Made.No(TooBig, ItemOutcome.Refused);
            blueprint.Cells.Add(new ForgeCellData { X = cell.X, Y = cell.Y, Layer = (ForgeLayer)cell.Part, Material = (ForgeMaterial)cell.Kind });
        }
        // A bow's trim may be 0 to 4. Other kinds ignore the trim, since it was zeroed above.
        if (order.Trim > 4 && kind == ForgeWeaponKind.Bow)
            return Made.No(BadDesign, ItemOutcome.Refused);

        var design = new ForgeDesign(kind, blueprint);
        if (brought != null) design.ItemArchetype = brought.Archetype;  // a re-draw keeps what it was forged as

        if (!Trainings.MayMake(kind))
            return Made.No(Trainings.Untrained(kind), ItemOutcome.Refused);
        // The refusal names what the kind is missing: any block for a bow or shield, a barrel
        // block for a musket, a blade block for the rest.
        if (!design.Keepable)
            return Made.No(kind is ForgeWeaponKind.Bow or ForgeWeaponKind.Shield ? NoBlocks : kind == ForgeWeaponKind.Musket ? "ADD AT LEAST ONE BARREL BLOCK" : NoBlade, ItemOutcome.Refused);
        if (!design.StringTied)
            return Made.No(LooseString, ItemOutcome.Refused);
        // The new drawing is checked first; materials the brought piece already had pass the kind check.
        var priorDesign = brought == null ? null : new ForgeDesign(brought.Forge.Kind, brought.Forge) { ItemArchetype = brought.Archetype };
        string wanted = order.Name;
        byte trim = order.Trim;
        // Pickaxes are judged by the mining rule instead of the weapon rule. Materials the brought
        // piece already had are exempt from the kind check only.
        var shortName = Gate(design.FilledCells().Select(c => c.Material), priorDesign?.FilledCells().Select(c => c.Material), weapon: true, pick: kind == ForgeWeaponKind.Pickaxe);
        if (shortName != null) return Made.No(shortName, ItemOutcome.Refused);
        // Then the brought piece's own materials, for their locks only.
        if (priorDesign != null)
        { shortName = Gate(priorDesign.FilledCells().Select(c => c.Material), null, weapon: true, kindsOnly: false); if (shortName != null) return Made.No(shortName, ItemOutcome.Refused); }
        return Craft(player, design.FilledCells().Select(c => c.Material), priorDesign?.FilledCells().Select(c => c.Material), brought, context, () =>
        {
            ItemDefinition made;
            if (brought != null)
            {
                design.ApplyTo(brought);
                made = brought;
                // A rename is applied only when something printable is left; otherwise the brought
                // piece keeps its old name.
                string renamed = CleanName(wanted);
                if (renamed is { Length: > 0 }) made.Name = renamed;
            }
            else
            {
                made = design.ToItemDefinition();
                string named = CleanName(wanted);
                if (named is { Length: > 0 }) made.Name = named;
                // The id is minted from the name and the drawing, so the same drawing gets the same id.
                made.Id = MintId(made.Name, (byte)kind, trim, design.FilledCells().Select(c => (c.X, c.Y, (int)c.Layer, (int)c.Material)));
            }
            made.Resolve();
            return made;
        });
    }

    private static Made ForgeArmour(Player player, in BenchOrder order, BenchContext context)
    {
        if (order.Overfull)
            return Made.No(TooBig, ItemOutcome.Refused);
        if (!Enum.IsDefined(typeof(ArmourPieceKind), (ArmourPieceKind)order.Shape))
            return Made.No(BadDesign, ItemOutcome.Refused);
        var kind = (ArmourPieceKind)order.Shape;

        ItemDefinition brought = null;
        if (order.From >= 0 || order.Slot != 255)
        {
            brought = new BenchPiece(order.From, order.Slot, order.BroughtId, "").In(player);
            if (brought == null) return Made.Stale;
            // A brought armour piece has to be armour of the same piece kind.
            if (brought.ArmourForge == null || brought.ArmourForge.Kind != kind)
                return Made.No(BadDesign, ItemOutcome.Refused);
        }

        var blueprint = new ArmourBlueprint { Kind = kind, CanvasVersion = 3 };
        foreach (var block in order.Cells)
        {
            if (!Enum.IsDefined(typeof(ForgeMaterial), (ForgeMaterial)block.Kind) || !Enum.IsDefined(typeof(ArmourSide), (ArmourSide)block.Part))
                return Made.No(BadDesign, ItemOutcome.Refused);
            blueprint.Cells.Add(new ArmourCellData { X = block.X, Y = block.Y, Z = block.Z, Side = (ArmourSide)block.Part, Material = (ForgeMaterial)block.Kind });
        }

        // Validate the blocks as an armour solid: every sent block has to land on the canvas.
        var design = new ArmourForgeDesign(blueprint);
        // Fewer blocks in the design than were sent means some did not land on the canvas, and the
        // order is refused as too big.
        if (design.BlockCount() != blueprint.Cells.Count)
            return Made.No(TooBig, ItemOutcome.Refused);
        if (design.BlockCount() == 0)
            return Made.No(NoBlocks, ItemOutcome.Refused);

        if (!Trainings.MayMake(kind))
            return Made.No(Trainings.Untrained(kind), ItemOutcome.Refused);

        var priorDesign = brought == null ? null : new ArmourForgeDesign(brought.ArmourForge);
        string wanted = order.Name;
        var shortName = Gate(design.FilledCells().Select(c => c.Item4), priorDesign?.FilledCells().Select(c => c.Item4), weapon: false);
        if (shortName != null) return Made.No(shortName, ItemOutcome.Refused);
        if (priorDesign != null)
        { shortName = Gate(priorDesign.FilledCells().Select(c => c.Item4), null, weapon: false, kindsOnly: false); if (shortName != null) return Made.No(shortName, ItemOutcome.Refused); }
        return Craft(player, design.FilledCells().Select(c => c.Item4), priorDesign?.FilledCells().Select(c => c.Item4), brought, context, () =>
        {
            ItemDefinition made;
            if (brought != null)
            {
                design.ApplyTo(brought);
                made = brought;
                string renamed = CleanName(wanted);
                if (renamed is { Length: > 0 }) made.Name = renamed;
            }
            else
            {
                made = design.ToItemDefinition();
                string named = CleanName(wanted);
                if (named is { Length: > 0 }) made.Name = named;
                // The id is minted from the name and the drawing, so the same drawing gets the same id.
                made.Id = MintId(made.Name, (byte)kind, 0, design.SidedCells().Select(c => (c.Item2, c.Item3 * 256 + c.Item4, (int)c.Item1, (int)c.Item5)));
            }
            made.Resolve();
            return made;
        });
    }

    /// <summary>
    /// The material gate before anything is spent, shared by the weapon bench and the armour bench.
    /// With <paramref name="kindsOnly"/> each material has to suit the work (a pickaxe, a weapon or
    /// armour) unless it is in <paramref name="had"/>; every material must also be unlocked.
    /// Null when all pass.
    /// </summary>
    private static string Gate(IEnumerable<ForgeMaterial> materials, IEnumerable<ForgeMaterial> had, bool weapon, bool kindsOnly = true, bool pick = false)
    {
        // Materials in had pass the kind check but never the lock check.
        var kept = had == null ? new HashSet<ForgeMaterial>() : new HashSet<ForgeMaterial>(had);
        // Each material is judged once, however many cells use it.
        foreach (var kind in materials.Distinct())
        {
            var info = ForgeMaterials.Get(kind);
            // The first failing material decides the refusal, and its name is the one the maker
            // reads.
            if (kindsOnly && !(pick ? Mining.ForPicks(kind) : weapon ? info.ForWeapons : info.ForArmour) && !kept.Contains(kind))
                return $"{info.Display.ToUpperInvariant()} CANNOT BE {(pick ? "FORGED INTO A PICKAXE" : weapon ? "FORGED INTO A WEAPON" : "WORN")}";
            string locked = ForgeMaterials.LockedFor(info);
            if (locked != null) return $"{info.Display.ToUpperInvariant()} NEEDS {locked}";
        }
        return null;
    }

    private static Made Craft(Player player, IEnumerable<ForgeMaterial> cells, IEnumerable<ForgeMaterial> baseline, ItemDefinition brought, BenchContext context, Func<ItemDefinition> make)
    {
        var ledger = BenchSession.Ledger;
        // The order here matters. The brought piece's materials are tallied and taken as the
        // baseline before the new cells are tallied. A fresh draw clears any baseline left from an
        // earlier order.
        if (baseline != null) { BenchSession.Tally(baseline); BenchSession.TakeBaseline(); }
        else BenchSession.ClearBaseline();
        BenchSession.Tally(cells);

        // A short draft is refused before the brought piece is consumed; if the hand-over still
        // comes up short, the brought piece is given back.
        if (ledger.Short) return ShortOf(ledger);
        // Consuming comes only after the shortfall check, so a refused draft never costs the
        // brought piece. If it can no longer be consumed as brought, the order is stale.
        if (brought != null && !BenchSession.ConsumeModified(brought)) return Made.Stale;

        var made = make();
        var handed = HandOver(player, made, context.Rules, 0);
        if (handed == null)
        {
            // The piece was consumed above, so a hand-over that still comes up short has to return
            // it to the player, or to the ground when the bag is full.
            if (brought != null) player.GiveOrDrop(brought);
            return ShortOf(ledger);
        }
        if (handed.Xp > 0) player.GainExperience(handed.Xp);
        // Forging skill XP is granted even when the hand earned no player XP.
        player.GainSkillXp(Attribute.Forging, LifeSkillXp.ForCraft(handed.Xp));
        return new Made { Outcome = ItemOutcome.Done, Line = Say(made, handed), Item = made, Spent = handed.Spent, Xp = handed.Xp };
    }

    private static Made CraftAsset(Player player, in BenchOrder order, BenchContext context)
    {
        if (order.Overfull)
            return Made.No(TooBig, ItemOutcome.Refused);

        string id = CleanId(order.DesignId);
        string name = CleanName(order.Name);
        if (id.Length == 0 || name.Length == 0)
            return Made.No(BadDesign, ItemOutcome.Refused);
        // An id the game already uses for an asset, a second-state id or a bench id is refused, so
        // a player design can never shadow one.
        if (context.IsGamesAsset(id) || AssetBlueprint.IsSecondStateId(id) || Benches.KindOf(id) != null)
            return Made.No(TakenAlready, ItemOutcome.Refused);

        var blueprint = new List<BlockType>(order.Cells.Count);
        var seen = new HashSet<(int X, int Y, int Z)>();
        foreach (var piece in order.Cells)
        {
            // A block has to be a real type, in the asset palette and have a bench cost, or it
            // could not be charged for.
            if (!Enum.IsDefined(typeof(BlockType), (BlockType)piece.Kind) || !AssetDesign.Palette.Contains((BlockType)piece.Kind) || BenchCosts.For((BlockType)piece.Kind) == null)
                return Made.No(BadDesign, ItemOutcome.Refused);
            if (!AssetDesign.InBounds(piece.X, piece.Y, piece.Z))
                return Made.No(TooBig, ItemOutcome.Refused);
            // Two blocks at one position are refused rather than merged.
            if (!seen.Add((piece.X, piece.Y, piece.Z)))
                return Made.No(BadDesign, ItemOutcome.Refused);
            blueprint.Add((BlockType)piece.Kind);
        }
        if (blueprint.Count == 0)
            return Made.No(NoBlocks, ItemOutcome.Refused);

        BenchSession.ClearBaseline();
        BenchSession.Tally(blueprint);
        var ledger = BenchSession.Ledger;
        if (ledger.Short) return ShortOf(ledger);

        var made = ItemDefinition.NewAsset(id, name, 0);
        // The block count is passed so the XP can scale with the asset's size.
        var handed = HandOver(player, made, context.Rules, blueprint.Count);
        if (handed == null)
            return ShortOf(ledger);
        if (handed.Xp > 0) player.GainExperience(handed.Xp);
        player.GainSkillXp(Attribute.Forging, LifeSkillXp.ForCraft(handed.Xp));
        return new Made { Outcome = ItemOutcome.Done, Line = Stowed(made.Name, !handed.Spilled, handed.Xp), Item = made, Spent = handed.Spent, Xp = handed.Xp };
    }

    private static Made CraftMachine(Player player, in BenchOrder order, BenchContext context)
    {
        if (order.Overfull)
            return Made.No(TooBig, ItemOutcome.Refused);
        if (!Enum.IsDefined(typeof(VehicleKind), (VehicleKind)order.Shape))
            return Made.No(BadDesign, ItemOutcome.Refused);
        // A missing rig counts as an empty one, with no sail or lanterns.
        var rig = order.Rig ?? new MachineRig();
        if (rig.TooMany)
            return Made.No(BadDesign, ItemOutcome.Refused);
        var kind = (VehicleKind)order.Shape;
        string id = CleanId(order.DesignId);
        string name = CleanName(order.Name);
        if (id.Length == 0 || name.Length == 0)
            return Made.No(BadDesign, ItemOutcome.Refused);
        if (context.IsGamesMachine(id))
            return Made.No(TakenAlready, ItemOutcome.Refused);
        // A vehicle is a kind you have to be taught.
        if (!Trainings.MayMake(kind))
            return Made.No(Untaught, ItemOutcome.Refused);
        // A full library is refused before any material is tallied, so it costs the maker nothing.
        if (context.MachineLibraryFull())
            return Made.No(NoRoomForMachines, ItemOutcome.Refused);

        var saved = context.MachineBase(kind);
        // A saved base is copied, then its cells, sail and lanterns are cleared, so nothing from
        // the stored shape leaks into this drawing.
        var machine = saved != null ? VehicleDatabase.Copy(saved) : new VehicleBlueprint { Kind = kind };
        machine.Kind = kind;
        machine.Name = name;
        machine.Cells = new List<VehicleCellData>();
        machine.Sail = null;
        machine.Lanterns = new List<VehicleLanternData>();
        machine.SeatX = order.SeatX;
        machine.SeatY = order.SeatY;
        machine.SeatZ = order.SeatZ;

        var craftable = VehicleForgeScreen.CraftableBlocks.ToHashSet();
        var seen = new HashSet<(int X, int Y, int Z)>();
        var blocks = new List<BlockType>(order.Cells.Count);
        foreach (var piece in order.Cells)
        {
            if (!Enum.IsDefined(typeof(BlockType), (BlockType)piece.Kind) || !craftable.Contains((BlockType)piece.Kind) || BenchCosts.For((BlockType)piece.Kind) == null)
                return Made.No(BadDesign, ItemOutcome.Refused);
            // Negative cells could only come from a tampered packet; they never reach a maker.
            if (piece.X < 0 || piece.Y < 0 || piece.Z < 0)
                return Made.No(TooBig, ItemOutcome.Refused);
            if (!seen.Add((piece.X, piece.Y, piece.Z)))
                return Made.No(BadDesign, ItemOutcome.Refused);
            machine.Cells.Add(new VehicleCellData { X = piece.X, Y = piece.Y, Z = piece.Z, Block = (BlockType)piece.Kind });
            blocks.Add((BlockType)piece.Kind);
        }
        if (blocks.Count == 0)
            return Made.No(NoBlocks, ItemOutcome.Refused);
        // The marks, the sail and the lanterns are part of the same drawing and are checked with it.
        string refused = ApplyRig(machine, rig);
        if (refused != null) return Made.No(refused, ItemOutcome.Refused);
        string problem = BoatRules.Problem(machine);
        if (problem != null) return Made.No(problem, ItemOutcome.Refused);
        // The id is minted after the rig is applied, so the sail and lanterns are part of its
        // hash.
        machine.Id = MachineId(id, machine);

        BenchSession.ClearBaseline();
        BenchSession.Tally(blocks);
        var ledger = BenchSession.Ledger;
        if (ledger.Short) return ShortOf(ledger);

        var made = ItemDefinition.NewVehicle(machine);
        var handed = HandOver(player, made, context.Rules, 0);
        if (handed == null)
            return ShortOf(ledger);
        if (handed.Xp > 0) player.GainExperience(handed.Xp);
        return new Made { Outcome = ItemOutcome.Done, Line = Stowed(made.Name, !handed.Spilled, handed.Xp), Item = made, Machine = machine, Spent = handed.Spent, Xp = handed.Xp };
    }

    /// <summary>
    /// Lays the drawn marks, sail and lanterns onto the machine. Returns the refusal, or null
    /// when the rig fits.
    /// </summary>
    internal static string ApplyRig(VehicleBlueprint machine, MachineRig rig)
    {
        // No mark may be negative.
        foreach (var at in rig.Marks)
            if (at < 0) return BadDesign;
        var signs = rig.Marks;
        // The fifteen marks are read in the order RigOf writes them: engine, then the tips left,
        // right, low-left and low-right, each as x, y, z.
        machine.EngineX = signs[0]; machine.EngineY = signs[1]; machine.EngineZ = signs[2];
        machine.TipLeftX = signs[3]; machine.TipLeftY = signs[4]; machine.TipLeftZ = signs[5];
        machine.TipRightX = signs[6]; machine.TipRightY = signs[7]; machine.TipRightZ = signs[8];
        machine.TipLowLeftX = signs[9]; machine.TipLowLeftY = signs[10]; machine.TipLowLeftZ = signs[11];
        machine.TipLowRightX = signs[12]; machine.TipLowRightY = signs[13]; machine.TipLowRightZ = signs[14];

        bool afloat = machine.Kind == VehicleKind.Boat;
        if (rig.HasSail)
        {
            // Only a boat may carry a sail or lanterns.
            if (!afloat) return BadDesign;
            if (rig.MastX < 0 || rig.MastY < 0 || rig.MastZ < 0) return BadDesign;
            // The ranges a sail may have.
            int heights = rig.MastHeight;
            // The mast is 16 to 96 high, and the boom sits at least 2 up and at least 10 below the
            // top. A 16-high mast allows boom heights 2 to 6.
            if (heights < 16 || heights > 96 || rig.BoomHeight < 2 || rig.BoomHeight > heights - 10) return BadDesign;
            int booms = rig.Boom;
            if (booms < 8 || booms > 80) return BadDesign;
            if (!SailCloths.Contains((BlockType)rig.Cloth)) return BadDesign;
            var sail = new VehicleSailData { Style = SailStyle.Gaff, X = rig.MastX, Y = rig.MastY, Z = rig.MastZ, MastHeight = rig.MastHeight, BoomHeight = rig.BoomHeight, Boom = rig.Boom, Cloth = (BlockType)rig.Cloth };
            // The whole sail has to stand against the machine's own cells.
            string footing = VehicleForgeScreen.RigProblem(machine, sail);
            if (footing != null) return footing;
            machine.Sail = sail;
        }
        if (rig.Lanterns.Count > 0)
        {
            // A boat carries at most four lanterns.
            if (!afloat || rig.Lanterns.Count > 4) return BadDesign;
            var at = new HashSet<(int X, int Y, int Z)>();
            foreach (var (x, y, z, chain) in rig.Lanterns)
            {
                // Each lantern needs a chain of 1 to 6 and a position no other lantern uses.
                if (x < 0 || y < 0 || z < 0 || chain < 1 || chain > 6 || !at.Add((x, y, z))) return BadDesign;
                var lantern = new VehicleLanternData { X = x, Y = y, Z = z, Chain = chain };
                string standing = ShipLantern.Room(machine, lantern);
                if (standing != null) return standing;
                machine.Lanterns.Add(lantern);
            }
        }
        return null;
    }

    /// <summary>
    /// The machine's id: the shelf id followed by a hash of its kind, marks, sail, lanterns and cells.
    /// </summary>
    public static string MachineId(string shelfId, VehicleBlueprint machine)
    {
        // This is a 32-bit FNV-1a mix: each value is xored in, then the hash is multiplied by the
        // FNV prime.
        uint hash = 2166136261;
        void Mix(int value) => hash = (hash ^ (uint)value) * 16777619;
        Mix((int)machine.Kind);
        int[] marks = [machine.SeatX, machine.SeatY, machine.SeatZ,
            machine.EngineX, machine.EngineY, machine.EngineZ,
            machine.TipLeftX, machine.TipLeftY, machine.TipLeftZ,
            machine.TipRightX, machine.TipRightY, machine.TipRightZ,
            machine.TipLowLeftX, machine.TipLowLeftY, machine.TipLowLeftZ,
            machine.TipLowRightX, machine.TipLowRightY, machine.TipLowRightZ];
        foreach (int mark in marks) Mix(mark);
        var sail = machine.Sail;
        if (sail != null)
        {
            // The 1 marks that a sail is present, so a sail's values never hash the same as
            // lantern or cell values in the same position.
            Mix(1);
            Mix(sail.X); Mix(sail.Y); Mix(sail.Z);
            Mix(sail.MastHeight); Mix(sail.BoomHeight); Mix(sail.Boom); Mix((byte)sail.Cloth);
        }
        // Lanterns and cells are sorted by position first, so the order a client sent them in
        // never changes the id.
        foreach (var lantern in machine.Lanterns.OrderBy(l => l.X).ThenBy(l => l.Y).ThenBy(l => l.Z))
        {
            Mix(lantern.X); Mix(lantern.Y); Mix(lantern.Z); Mix(lantern.Chain);
        }
        foreach (var cell in machine.Cells.OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z))
        {
            Mix(cell.X); Mix(cell.Y); Mix(cell.Z); Mix((byte)cell.Block);
        }
        // The prefix rides the same 48-character rule as every other id, and the whole id
        // stays ASCII for every save path.
        string prefix = shelfId.Length > 40 ? shelfId[..40].TrimEnd('_', '-') : shelfId;
        // Only the low 24 bits of the hash are kept, written as exactly six lowercase hex digits.
        return $"{prefix}_{hash & 0xFFFFFF:x6}";
    }

    /// <summary>
    /// The machine's marks, sail and lanterns, written onto a rig that fits the wire.
    /// </summary>
    public static MachineRig RigOf(VehicleBlueprint machine)
    {
        // Values outside the wire's range are clamped rather than wrapped; a mark at 200 goes out
        // as 127.
        sbyte Mark(int n) => (sbyte)Math.Clamp(n, sbyte.MinValue, sbyte.MaxValue);
        byte Byte(int n) => (byte)Math.Clamp(n, byte.MinValue, byte.MaxValue);
        var rig = new MachineRig();
        int[] marks = [machine.EngineX, machine.EngineY, machine.EngineZ,
            machine.TipLeftX, machine.TipLeftY, machine.TipLeftZ,
            machine.TipRightX, machine.TipRightY, machine.TipRightZ,
            machine.TipLowLeftX, machine.TipLowLeftY, machine.TipLowLeftZ,
            machine.TipLowRightX, machine.TipLowRightY, machine.TipLowRightZ];
        for (int i = 0; i < marks.Length; i++) rig.Marks[i] = Mark(marks[i]);
        var sail = machine.Sail;
        if (sail != null)
        {
            rig.HasSail = true;
            rig.MastX = Mark(sail.X); rig.MastY = Mark(sail.Y); rig.MastZ = Mark(sail.Z);
            rig.MastHeight = Byte(sail.MastHeight); rig.BoomHeight = Byte(sail.BoomHeight); rig.Boom = Byte(sail.Boom); rig.Cloth = Byte((byte)sail.Cloth);
        }
        // At most nine lanterns are written onto the rig.
        foreach (var lantern in machine.Lanterns.Take(9))
            rig.Lanterns.Add(((sbyte)Mark(lantern.X), (sbyte)Mark(lantern.Y), (sbyte)Mark(lantern.Z), Byte(lantern.Chain)));
        return rig;
    }

    private static Made Break(Player player, in BenchOrder order)
    {
        if (!Salvage.UnlockedFor(player))
            return Made.No(NoSalvage, ItemOutcome.Refused);
        var piece = new BenchPiece(order.From, order.Slot, order.BroughtId, "").In(player);
        if (piece == null) return Made.Stale;
        if (!Salvage.CanSalvage(piece))
            return Made.No(NothingToSalvage, ItemOutcome.Refused);
        // A piece that would give nothing back is refused outright and stays whole.
        if (Salvage.Yield(piece, player).Count == 0)
            return Made.No(GivesNothing, ItemOutcome.Refused);
        var (bagged, dropped) = Salvage.Break(player, piece);
        // Nothing bagged and nothing dropped means the break returned nothing.
        if (bagged + dropped == 0)
            return Made.No(NothingToSalvage, ItemOutcome.Refused);
        return new Made { Outcome = ItemOutcome.Done, Line = SalvageLine(bagged, dropped) };
    }

    public static Made Teach(Player player, string trainingId, string typeId, int tier)
    {
        // The lesson id is matched without regard to case, but the teacher check compares the
        // offer's own id exactly.
        var offer = Trainings.All.FirstOrDefault(t => string.Equals(t.Id, trainingId, StringComparison.OrdinalIgnoreCase));
        // A lesson that exists but is not offered by this teacher's type reads as no such lesson.
        if (offer == null || !Trainings.TaughtBy(typeId).Any(t => t.Id == offer.Id))
            return Made.No(NoSuchLesson, ItemOutcome.Refused);

        var verdict = Trainings.Teach(player, offer, tier);
        return new Made
        {
            Outcome = verdict switch { Lesson.Learned => ItemOutcome.Done, Lesson.FightIsOn => ItemOutcome.NotNow, _ => ItemOutcome.Refused },
            Line = LessonSays(verdict, offer, player),
        };
    }

    public static string LessonSays(Lesson verdict, TrainingOffer offer, Player player) => verdict switch
    {
        Lesson.Learned => "THERE. NOW YOU KNOW HOW TO " + Trainings.Skill(offer) + ".",
        Lesson.ShortOfCoin => $"THAT LESSON IS {offer.Price:N0} COIN, AND YOU ARE {offer.Price - player.Coins:N0} SHORT.",
        Lesson.NotHere => Trainings.CannotTeach(offer),
        Lesson.FightIsOn => "NOT NOW - THE FIGHT IS ON",
        _ => "YOU ALREADY KNOW HOW TO " + Trainings.Skill(offer) + ".",
    };

    /// <summary>
    /// An id for what was forged: a slug of the name, followed by a hash of the shape, the trim
    /// and every cell with its position, part and material - and not the time, so the library's
    /// duplicate guard has something to guard.
    /// </summary>
    public static string MintId(string name, byte shape, int trim, IEnumerable<(int X, int Y, int Part, int Kind)> cells)
    {
        var slug = new System.Text.StringBuilder();
        foreach (char c in name.ToLowerInvariant())
        {
            char mapped = char.IsAsciiLetterOrDigit(c) ? c : '_';
            // Runs of characters that are not ASCII letters or digits collapse to a single
            // underscore. "Red  Axe!" becomes "red_axe_", which the trim turns into "red_axe".
            if (mapped != '_' || slug.Length == 0 || slug[^1] != '_') slug.Append(mapped);
        }
        string stem = slug.ToString().Trim('_');
        // A name with no usable letters still gets a stem, so the id never starts with an
        // underscore.
        if (stem.Length == 0) stem = "item";
        // The stem is cut to 24 characters, and an underscore left at the cut is dropped.
        if (stem.Length > 24) stem = stem[..24].TrimEnd('_');

        uint hash = 2166136261;
        void Mix(int value) => hash = (hash ^ (uint)value) * 16777619;
        Mix(shape);
        Mix(trim);
        // Cells are hashed in sorted tuple order, so the same drawing sent in any order mints the
        // same id.
        foreach (var (x, y, part, kind) in cells.OrderBy(c => c))
        {
            // Position first: the same metal in a different place is a different drawing.
            Mix(x); Mix(y); Mix(part); Mix(kind);
        }
        return $"{stem}_{hash & 0xFFFFFF:x6}";
    }

    /// <summary>What a client asks for, read off the weapon already made (display only - the host never trusts it).</summary>
    public static BenchOrder WeaponOrder(ItemDefinition made, BenchPiece? brought, string name)
    {
        var order = new BenchOrder { Work = BenchWork.Weapon, Bench = (byte)BenchKind.Weapon, Name = name ?? made.Name ?? "" };
        if (made.Forge is { } forge)
        {
            order.Shape = (byte)forge.Kind;
            // The trim is clamped into a byte rather than wrapped.
            order.Trim = (byte)Math.Clamp(forge.StringTrim, 0, 255);
            foreach (var cell in forge.Cells)
            {
                // The first cell the wire cannot carry marks the order overfull and stops the
                // copying; the host refuses the order outright.
                if (!Fits(cell.X, cell.Y, 0)) { order.Overfull = true; break; }
                order.Cells.Add(new DraftCell { X = (sbyte)cell.X, Y = (sbyte)cell.Y, Part = (byte)cell.Layer, Kind = (byte)cell.Material });
            }
        }
        return Sealed(Brought(order, brought));
    }

    /// <summary>What a client asks for, read off the armour already made (display only - the host never trusts it).</summary>
    public static BenchOrder ArmourOrder(ItemDefinition made, BenchPiece? brought, string name)
    {
        var order = new BenchOrder { Work = BenchWork.Armour, Bench = (byte)BenchKind.Armour, Name = name ?? made.Name ?? "" };
        if (made.ArmourForge is { } forge)
        {
            order.Shape = (byte)forge.Kind;
            foreach (var cell in forge.Cells)
            {
                if (!Fits(cell.X, cell.Y, cell.Z)) { order.Overfull = true; break; }
                order.Cells.Add(new DraftCell { X = (sbyte)cell.X, Y = (sbyte)cell.Y, Z = (sbyte)cell.Z, Part = (byte)cell.Side, Kind = (byte)cell.Material });
            }
        }
        return Sealed(Brought(order, brought));
    }

    public static BenchOrder AssetOrder(AssetBlueprint print)
    {
        var order = new BenchOrder { Work = BenchWork.Asset, Bench = (byte)BenchKind.Carpenter, DesignId = print.Id, Name = print.Name };
        foreach (var piece in print.Cells)
        {
            if (!Fits(piece.X, piece.Y, piece.Z)) { order.Overfull = true; break; }
            order.Cells.Add(new DraftCell { X = (sbyte)piece.X, Y = (sbyte)piece.Y, Z = (sbyte)piece.Z, Kind = (byte)piece.Block });
        }
        return Sealed(order);
    }

    /// <summary>What a client asks for, read off the vehicle already made.</summary>
    public static BenchOrder MachineOrder(VehicleBlueprint machine)
    {
        var order = new BenchOrder { Work = BenchWork.Machine, Bench = (byte)BenchKind.Vehicle, DesignId = machine.Id, Name = machine.Name, Shape = (byte)machine.Kind, Rig = RigOf(machine) };
        // A seat outside the wire's range marks the order overfull, and the seat fields are left
        // unset.
        if (!Fits(machine.SeatX, machine.SeatY, machine.SeatZ)) order.Overfull = true;
        else { order.SeatX = (sbyte)machine.SeatX; order.SeatY = (sbyte)machine.SeatY; order.SeatZ = (sbyte)machine.SeatZ; }
        foreach (var cell in machine.Cells)
        {
            if (!Fits(cell.X, cell.Y, cell.Z)) { order.Overfull = true; break; }
            order.Cells.Add(new DraftCell { X = (sbyte)cell.X, Y = (sbyte)cell.Y, Z = (sbyte)cell.Z, Kind = (byte)cell.Block });
        }
        return Sealed(order);
    }

    public static BenchOrder SalvageOrder(Player player, ItemDefinition piece)
    {
        bool armour = piece.ArmourForge != null;
        return Brought(new BenchOrder { Work = BenchWork.Salvage, Bench = (byte)(armour ? BenchKind.Armour : BenchKind.Weapon) }, BenchPiece.Of(player, piece));
    }

    /// <summary>A draft with more cells than its work allows is marked overfull; the host turns the marker into a refusal.</summary>
    private static BenchOrder Sealed(BenchOrder order)
    {
        // The cell cap depends on the kind of work.
        if (order.Cells.Count > BenchOrder.MostCells(order.Work)) order.Overfull = true;
        return order;
    }

    /// <summary>Ties an order to what the hand already has on the bench.</summary>
    private static BenchOrder Brought(BenchOrder order, BenchPiece? brought)
    {
        // A brought piece with no id is sent with an empty one.
        if (brought is { } piece) { order.From = (short)piece.Square; order.Slot = piece.Slot; order.BroughtId = piece.Id ?? ""; }
        return order;
    }

    /// <summary>A coordinate the eight-bit wire can faithfully move. Anything outside it marks the order overfull.</summary>
    private static bool Fits(int x, int y, int z) => x >= sbyte.MinValue && x <= sbyte.MaxValue && y >= sbyte.MinValue && y <= sbyte.MaxValue && z >= sbyte.MinValue && z <= sbyte.MaxValue;

    /// <summary>The cloths a sail may be made of.</summary>
    private static readonly BlockType[] SailCloths = { BlockType.LinenCream, BlockType.White, BlockType.Canvas, BlockType.AwningRed, BlockType.Dark };
}
