using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The single open working surface: which bench is open, whose it is, and
/// its ledger.
/// </summary>
public static class BenchSession
{
    public static BenchKind? Bench => Ledger.Bench;
    public static bool Active => Ledger.Active;

    public static Player? Player { get; private set; }

    /// <summary>
    /// The quality a finished work earns from the player's blacksmithing, capped by the tuning.
    /// </summary>
    public static float Quality
    {
        get
        {
            if (Player is not { } player) return 1f;
            var tuning = CombatTuning.Current;
            return MathF.Min(tuning.ForgeQualityMax, 1f + player.Attributes.Forging * tuning.ForgeQualityPerPoint);
        }
    }

    public static void Open(BenchKind bench, Player player)
    {
        Player = player;
        Consumed = null;
        Ledger.Open(bench, player);
    }

    public static void Close()
    {
        Player = null;
        Consumed = null;
        Ledger.Close();
    }

    /// <summary>Opens the surface for another player with a fresh ledger -- a scope that restores
    /// the previous player, ledger and consumed piece when it is disposed.</summary>
    public static Stood Stand(BenchKind bench, Player player)
    {
        var stood = new Stood(Player, Ledger, Consumed);
        Player = player;
        Ledger = new();
        Consumed = null;
        Ledger.Open(bench, player);
        return stood;
    }

    public readonly struct Stood(Player? player, BenchLedger ledger, BenchPiece? consumed) : IDisposable
    {
        public void Dispose()
        {
            BenchSession.Player = player;
            BenchSession.Ledger = ledger;
            BenchSession.Consumed = consumed;
        }
    }

    public static BenchLedger Ledger { get; private set; } = new();

    /// <summary>The held item the open surface consumed making the current piece.</summary>
    public static BenchPiece? Consumed { get; private set; }

    public static BenchPiece? TakeConsumed()
    {
        var consumed = Consumed;
        Consumed = null;
        return consumed;
    }

    /// <summary>Records a held item as <see cref="Consumed"/> and takes it from the player.</summary>
    public static bool ConsumeModified(ItemDefinition original)
    {
        if (Player is not { } player) return false;
        Consumed = BenchPiece.Of(player, original);
        return player.RelinquishItem(original);
    }

    /// <summary>
    /// Pays the session and hands the made item to the player. Null when the player is short.
    /// </summary>
    public static List<(ForgeMaterial Material, int Count, int Held)>? HandOver(Player player, ItemDefinition made)
        => HandOverReport(player, made)?.Spent;

    /// <summary>As <see cref="HandOver"/>, also telling whether the item was dropped instead of
    /// landing in the player's inventory.</summary>
    public static (List<(ForgeMaterial Material, int Count, int Held)> Spent, bool Spilled)? HandOverReport(Player player, ItemDefinition made)
    {
        // What the item was already paid with, or else the baseline's bill; the spend is added on top.
        var paid = made.Paid is { } risen ? new Dictionary<ForgeMaterial, int>(risen) : Ledger.Brought ? BaselineBill(Ledger) : new();
        var spent = Ledger.Settle(player);
        if (spent is null) return null;
        if (made.Forge is not null || made.ArmourForge is not null)
        {
            foreach (var (material, count, _) in spent) paid[material] = paid.GetValueOrDefault(material) + count;
            made.Paid = paid;
        }
        var spilled = player.GiveOrDrop(made).Spilled;
        return (spent, spilled);
    }

    /// <summary>The ledger's baseline, billed at its blacksmithing.</summary>
    private static Dictionary<ForgeMaterial, int> BaselineBill(BenchLedger ledger)
        => BenchLedger.BillFor(
            Enum.GetValues<ForgeMaterial>().Where(m => ledger.Baseline(m) > 0).ToDictionary(m => m, ledger.Baseline),
            ledger.Forging);

    /// <summary>
    /// Reserves one block of a material on the open grid. Always true.
    /// </summary>
    public static bool Take(ForgeMaterial material)
    {
        if (Active) Ledger.Reserve(material);
        return true;
    }

    public static bool Take(BlockType block) => !Active || BenchCosts.For(block) is { } material && Take(material);

    /// <summary>Builds the open grid's tally from an explicit cell list.</summary>
    public static void Tally(IEnumerable<ForgeMaterial> cells)
    {
        if (Active) Ledger.Tally(cells.Select(c => (ForgeMaterial?)c));
    }

    /// <summary>
    /// Remembers the open grid's current reservation as the baseline.
    /// </summary>
    public static void TakeBaseline()
    {
        if (Active) Ledger.TakeBaseline();
    }

    /// <summary>
    /// Lets go of the open grid's baseline.
    /// </summary>
    public static void ClearBaseline()
    {
        if (Active) Ledger.ClearBaseline();
    }

    public static bool HasScrap => Active && Ledger.Scrap().Any();

    /// <summary>What was left over, one entry per material, or empty when nothing was.</summary>
    public static string ScrapLine()
        => string.Join(", ", Ledger.Scrap().Select(line => $"{line.Count} {ForgeMaterials.Get(line.Material).Display.ToUpperInvariant()}"));

    /// <summary>
    /// Recounts the reservation from the grid's blocks.
    /// </summary>
    public static void Tally(IEnumerable<BlockType> cells)
    {
        if (Active) Ledger.Tally(cells.Select(BenchCosts.For));
    }
}
