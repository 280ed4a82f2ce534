using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// An open working surface's view of its own accounts: what the player held when the
/// surface opened, what the grid reserves per material, and the baseline the player
/// brought, from which the bill, the spare and the discount are derived.
/// </summary>
public sealed partial class BenchLedger
{
    private readonly Dictionary<ForgeMaterial, int> _held = new();
    private readonly Dictionary<ForgeMaterial, int> _reserved = new();

    /// <summary>
    /// The reservation remembered at <see cref="TakeBaseline"/>, per material.
    /// </summary>
    private readonly Dictionary<ForgeMaterial, int> _baseline = new();

    /// <summary>The surface that is open, or null between sessions.</summary>
    public BenchKind? Bench { get; private set; }

    /// <summary>Whether a surface is open.</summary>
    public bool Active => Bench != null;

    public void Open(BenchKind bench, Player player)
    {
        Bench = bench;
        // Blacksmithing is read at open: the discount holds for the whole session.
        _forging = player.Attributes.Forging;
        _held.Clear();
        _reserved.Clear();
        foreach (var material in Enum.GetValues<ForgeMaterial>())
        {
            var count = player.MaterialCount(material);
            if (count > 0)
                _held[material] = count;
        }
    }

    public void Close()
    {
        Bench = null;
        _forging = 0;
        _held.Clear();
        _reserved.Clear();
        _baseline.Clear();
    }

    /// <summary>Remembers the current reservation as the baseline.</summary>
    public void TakeBaseline()
    {
        _baseline.Clear();
        foreach (var (material, count) in _reserved)
            _baseline[material] = count;
    }

    /// <summary>Lets go of the baseline.</summary>
    public void ClearBaseline() => _baseline.Clear();

    public int Baseline(ForgeMaterial material) => _baseline.GetValueOrDefault(material);

    /// <summary>The baseline holds any material.</summary>
    public bool Brought => _baseline.Values.Any(count => count > 0);

    /// <summary>The session's blacksmithing level -- <see cref="Discount"/> is how to read it.</summary>
    private int _forging;

    /// <summary>How many discount thresholds the session's blacksmithing reaches.</summary>
    public int Discount
    {
        get
        {
            var taken = 0;
            foreach (var threshold in CombatTuning.Current.ForgingDiscountLevels ?? [])
                if (_forging >= threshold)
                    taken++;
            return taken;
        }
    }

    /// <summary>How many discount levels there are in all.</summary>
    public static int MaxDiscount => CombatTuning.Current.ForgingDiscountLevels?.Length ?? 0;

    /// <summary>The blacksmithing the session opened with.</summary>
    public int Forging => _forging;

    /// <summary>The most the discount takes off one material when several are billed.</summary>
    public const int DiscountPerMaterial = 3;

    /// <summary>How much the discount takes off one material's bill.</summary>
    public int Saved(ForgeMaterial material) => RawCost(material) - Cost(material);

    /// <summary>
    /// Spreads the discount over the billed materials, most valuable first: up to
    /// <see cref="DiscountPerMaterial"/> each, the rest on the last one. A material always
    /// keeps at least one block of its cost.
    /// </summary>
    private Dictionary<ForgeMaterial, int> Allocation()
    {
        var allocation = new Dictionary<ForgeMaterial, int>();
        var left = Discount;
        if (left <= 0) return allocation;
        var billed = Billed().OrderByDescending(m => ForgeMaterials.UnitValue(ForgeMaterials.Get(m))).ToList();
        int Room(ForgeMaterial material) => Math.Max(0, RawCost(material) - 1);
        if (billed.Count == 0) return allocation;
        if (billed.Count == 1)
        {
            allocation[billed[0]] = Math.Min(left, Room(billed[0]));
            return allocation;
        }
        foreach (var material in billed)
        {
            if (left <= 0) break;
            var take = Math.Min(Math.Min(DiscountPerMaterial, Room(material)), left);
            if (take > 0)
            {
                allocation[material] = take;
                left -= take;
            }
        }
        if (left > 0)
        {
            var last = billed[^1];
            var already = allocation.GetValueOrDefault(last);
            allocation[last] = already + Math.Min(left, Room(last) - already);
        }
        return allocation;
    }

    /// <summary>
    /// What one material costs just now: its <see cref="RawCost"/>, less the discount's share.
    /// </summary>
    public int Cost(ForgeMaterial material)
    {
        var raw = RawCost(material);
        if (raw <= 0 || Discount <= 0) return raw;
        return Math.Max(0, raw - Allocation().GetValueOrDefault(material));
    }

    /// <summary>The reservation beyond the baseline, before any discount.</summary>
    private int RawCost(ForgeMaterial material) => Math.Max(0, Reserved(material) - Baseline(material));

    /// <summary>The materials that cost anything, in the enum's order.</summary>
    private IEnumerable<ForgeMaterial> Billed()
    {
        foreach (var material in Enum.GetValues<ForgeMaterial>())
            if (RawCost(material) > 0) yield return material;
    }

    /// <summary>The baseline less the reservation of the same material.</summary>
    public int Spare(ForgeMaterial material) => Math.Max(0, Baseline(material) - Reserved(material));

    /// <summary>Every material with a spare, per material.</summary>
    public IEnumerable<(ForgeMaterial Material, int Count)> Scrap()
    {
        foreach (var material in Enum.GetValues<ForgeMaterial>())
        {
            var spare = Spare(material);
            if (spare > 0) yield return (material, spare);
        }
    }

    /// <summary>How much of a material the player held when the session opened.</summary>
    public int Held(ForgeMaterial material) => _held.GetValueOrDefault(material);

    /// <summary>The grid's reservation of one material.</summary>
    public int Reserved(ForgeMaterial material) => _reserved.GetValueOrDefault(material);

    /// <summary>What is held beyond the cost.</summary>
    public int Free(ForgeMaterial material) => Held(material) - Cost(material);

    /// <summary>The grid's bill, one line per material that costs anything.</summary>
    public IEnumerable<(ForgeMaterial Material, int Need, int Held)> Bill()
    {
        foreach (var material in Enum.GetValues<ForgeMaterial>())
        {
            var need = Cost(material);
            if (need > 0) yield return (material, need, Held(material));
        }
    }

    public bool Short => Bill().Any(line => line.Need > line.Held);

    /// <summary>
    /// Recounts the reservation from the given cells; a null cell takes no material.
    /// </summary>
    public void Tally(IEnumerable<ForgeMaterial?> cells)
    {
        _reserved.Clear();
        foreach (var cell in cells)
            if (cell is { } material)
                _reserved[material] = _reserved.GetValueOrDefault(material) + 1;
    }

    /// <summary>
    /// What a block layout costs at a given blacksmithing, by the same <see cref="Cost"/> the
    /// open grid uses.
    /// </summary>
    public static Dictionary<ForgeMaterial, int> BillFor(IReadOnlyDictionary<ForgeMaterial, int> blocks, int forging)
    {
        var ledger = new BenchLedger { _forging = forging };
        foreach (var (material, count) in blocks)
            if (count > 0) ledger._reserved[material] = count;
        var bill = new Dictionary<ForgeMaterial, int>();
        foreach (var material in Enum.GetValues<ForgeMaterial>())
        {
            var cost = ledger.Cost(material);
            if (cost > 0) bill[material] = cost;
        }
        return bill;
    }

    public bool CanAfford(ForgeMaterial material) => !Active || Free(material) > 0;

    /// <summary>Reserves one more block of a material.</summary>
    public void Reserve(ForgeMaterial material) => _reserved[material] = _reserved.GetValueOrDefault(material) + 1;

    /// <summary>
    /// Spends the bill from the player's holdings, if they cover all of it, and reopens the
    /// session on what is left.
    /// </summary>
    public bool Spend(Player player)
    {
        if (!Active) return true;
        var bill = Bill().ToList();
        foreach (var (material, _, _) in bill)
            if (player.MaterialCount(material) < bill.First(line => line.Material == material).Need) return false;
        foreach (var (material, need, _) in bill)
            player.TrySpendMaterial(material, need);
        var bench = Bench!.Value;
        Open(bench, player);
        return true;
    }

    /// <summary>Spends the ledger and returns the bill it spent. Null when short, without
    /// spending anything.</summary>
    public List<(ForgeMaterial Material, int Count, int Held)>? Settle(Player player)
    {
        var bill = Bill().ToList();
        if (!Spend(player)) return null;
        return bill;
    }
}
