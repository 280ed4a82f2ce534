using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// One dial of the Homestead Rules (<see cref="HomesteadRules"/>): what it is called, its unit, what it looks like in short and in words, and the rules moved one press either way or reset
/// </summary>
internal sealed class HomesteadDial
{
    readonly int _step;
    readonly int[]? _values;

    internal HomesteadDial(string name, string label, DialUnit unit, string note,
        int step = 0, int[]? values = null, string? unitText = null)
    {
        // An unknown dial name fails here when the dial is built, not later when a value is read
        // or set.
        Property = typeof(HomesteadRules).GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            ?? throw new InvalidOperationException($"HomesteadRules has no dial '{name}'");
        Name = name;
        Label = label;
        Unit = unit;
        Note = note;
        UnitText = unitText ?? DefaultUnitText(unit);
        _step = step;
        _values = values;
    }

    public string Name { get; }
    public System.Reflection.PropertyInfo Property { get; }
    public string Label { get; }
    public DialUnit Unit { get; }
    public string UnitText { get; }
    /// <summary>What the dial means</summary>
    public string Note { get; }
    public int Group { get; internal set; }

    static string DefaultUnitText(DialUnit unit) => unit switch
    {
        DialUnit.Blocks => "BLOCKS",
        DialUnit.Voxels => "VOXELS",
        DialUnit.Seconds => "SECONDS",
        DialUnit.Coin => "COIN",
        DialUnit.Stone => "STONE",
        DialUnit.Kilobytes => "KB",
        DialUnit.Days => "DAYS",
        DialUnit.Quads => "QUADS",
        _ => "",
    };

    public object Get(HomesteadRules rules) => Property.GetValue(rules)!;

    /// <summary>
    /// Values are compared boxed with object.Equals, so an int matches an int and a double a
    /// double.
    /// </summary>
    public bool IsDefault(HomesteadRules rules) => Equals(Get(rules), Get(Standard));

    /// <summary>The dial's value in short - OPEN or SHUT, the border mode, a percentage or a compact figure</summary>
    public string Short(HomesteadRules rules) => Get(rules) switch
    {
        bool b => b ? "OPEN" : "SHUT",
        VillageBorderMode mode => mode == VillageBorderMode.Disc ? "DISC" : "CLIFF",
        double share when Unit == DialUnit.Percent => $"{Percent(share)}%",
        double real => real.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
        int days when Unit == DialUnit.Days => days == 0 ? "NEVER" : Compact(days),
        int bytes when Unit == DialUnit.Kilobytes => Compact(Kilo(bytes)),
        int value => Compact(value),
        _ => "",
    };

    /// <summary>The dial's value in words, with its unit, upper-cased</summary>
    public string Words(HomesteadRules rules)
    {
        string text = Get(rules) switch
        {
            bool b => b ? "OPEN" : "SHUT",
            VillageBorderMode mode => mode == VillageBorderMode.Disc ? "A DISC ROUND THE WELL" : "THE CLIFF LINE",
            double share when Unit == DialUnit.Percent => $"{Percent(share)}%",
            double real => $"{Number(real)} {Plural(real, UnitText)}",
            int days when Unit == DialUnit.Days => days == 0 ? "NEVER" : $"{days} {Plural(days, "DAYS")}",
            int bytes when Unit == DialUnit.Kilobytes => $"{Number(bytes)} BYTES - {Number(Kilo(bytes))} KB",
            int quads when Unit == DialUnit.Quads => $"{Number(quads)} QUADS - {quads * 100L / 131072L}% OF THE INTERFACE'S {Number(131072L)}",
            int def when Unit == DialUnit.Blocks => rules.VoxelsPerBlock == 1 ? $"{Number(def)} {Plural(def, "BLOCKS")}" : $"{Number(def)} {Plural(def, "BLOCKS")} = {Number(rules.V(def))} {Plural(rules.V(def), "VOXELS")}",
            int place => $"{Number(place)} {Plural(place, UnitText)}".TrimEnd(),
            _ => "",
        };
        return text.ToUpperInvariant();
    }

    // the singular unit reads when the count is one (1 STONE, 1 COIN) - a count dial's unit is the thing the number counts
    static string Plural(double count, string unit) => count == 1 && unit.Length > 1 && unit.EndsWith('S') ? unit[..^1] : unit;

    /// <summary>The rules moved one press either way, clamped</summary>
    public HomesteadRules Press(HomesteadRules rules, int direction)
    {
        object moved = Get(rules) switch
        {
            // A plus flips the switch; a minus only shuts it, as a dial's minus never rises.
            bool b => direction > 0 ? !b : false,
            VillageBorderMode mode => Cycle(mode, direction),
            double share when Unit == DialUnit.Percent => StepShare(share, direction),
            double real => StepReal(real, direction),
            int whole => StepWhole(rules, whole, direction),
            _ => throw new InvalidOperationException($"{Name} is of a kind a press cannot move")
        };
        // The `with` copy leaves the rules passed in untouched; the reflected set writes only to
        // the copy.
        HomesteadRules next = rules with { };
        Property.SetValue(next, moved);
        // The change is clamped after the set, so a press beyond a limit settles at the limit.
        return next.Clamped();
    }

    public HomesteadRules WithDefault(HomesteadRules rules)
    {
        HomesteadRules next = rules with { };
        // WithDefault does not clamp, so the default may not fit with the other values until Reset
        // clamps it.
        Property.SetValue(next, Get(Standard));
        return next;
    }

    public HomesteadRules Reset(HomesteadRules rules) => WithDefault(rules).Clamped();

    static VillageBorderMode Cycle(VillageBorderMode mode, int direction)
    {
        var modes = Enum.GetValues<VillageBorderMode>().Distinct().ToArray();
        int at = Array.IndexOf(modes, mode);
        // A press stops at the first and the last mode, like any dial at its floor and ceiling.
        return modes[Math.Clamp(at + direction, 0, modes.Length - 1)];
    }

    static object StepShare(double share, int direction)
    {
        int whole = Percent(share);
        // Pressing up from 37% gives 40%, and down gives 35%; down from 40% gives 35%, never below
        // 0.
        int next = direction > 0 ? (whole / 5 + 1) * 5 : Math.Max(0, (whole - 1) / 5 * 5);
        return next / 100.0;
    }

    object StepReal(double real, int direction)
    {
        int step = Math.Max(1, _step);
        // The value is counted in tenths: 2.35 becomes 24, and with a step of 5, pressing up gives
        // 2.5.
        int hundredths = (int)Math.Round(real * 10);
        int next = direction > 0 ? (hundredths / step + 1) * step : Math.Max(0, (hundredths - 1) / step * step);
        return next / 10.0;
    }

    int StepWhole(HomesteadRules rules, int at, int direction)
    {
        if (_values != null)
        {
            return direction > 0
                ? _values.Where(v => v > at).DefaultIfEmpty(at).Min()
                : _values.Where(v => v < at).DefaultIfEmpty(at).Max();
        }
        // the square steps on the lattice it stands on; other dials by their own step or the nice step below the figure
        int step = Name == nameof(HomesteadRules.SquareBlocks)
            ? SquareStep(rules)
            : _step > 0 ? _step : NiceStep((direction > 0 ? at : at - 1) / (Unit == DialUnit.Kilobytes ? 1024 : 1));
        // bytes step in whole KiB
        if (Unit == DialUnit.Kilobytes) step *= 1024;
        // The arithmetic is done in long and capped at int.MaxValue, so stepping up near the top
        // cannot overflow.
        return (int)Math.Min(direction > 0 ? (at / (long)step + 1) * step : Math.Max(0L, (at - 1L) / step * step), int.MaxValue);
    }

    // one square's step: the least step on both the snap lattice and the sample stride, counted in whole blocks
    internal static int SquareStep(HomesteadRules rules)
    {
        int snapStep = Math.Max(1, rules.Snap);
        int sample = Math.Max(1, rules.SampleStride);
        // This is the least common multiple of snap and stride, both kept at least 1: snap 4 and
        // stride 6 give 12.
        int step = snapStep / Gcd(snapStep, sample) * sample;
        // The least common multiple counted in whole blocks: 12 voxels at 4 voxels a block is 3
        // blocks.
        return step / Gcd(step, Math.Max(1, rules.VoxelsPerBlock));
    }

    static int Gcd(int a, int b) { while (b != 0) (a, b) = (b, a % b); return a; }

    internal static int NiceStep(int at)
    {
        // The step is the largest nice figure not above a tenth of the value: 340 gives 25, and
        // below 20 the step is 1.
        int magnitude = at / 10;
        int step = 1;
        foreach (int candidate in Nice)
        {
            if (candidate > magnitude) break;
            step = candidate;
        }
        return step;
    }

    static int Percent(double share) => (int)Math.Round(share * 100);

    static int Kilo(int bytes) => (int)Math.Round(bytes / 1024.0);

    static string Number(double value) => value.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture);

    static string Number(long value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    static readonly int[] Nice = { 1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000, 2500, 5000, 10000, 20000, 25000, 50000, 100000 };

    static readonly HomesteadRules Standard = HomesteadRules.Default;

    // short figures for the large values: "150K", "2.5M"
    internal static string Compact(int value)
    {
        // The check goes through long because Math.Abs of int.MinValue would throw.
        if (Math.Abs((long)value) < 100000) return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Integer division truncates: 150,999 reads 150K.
        if (Math.Abs((long)value) < 1000000) return $"{value / 1000}K";
        return (value / 1_000_000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M";
    }
}
