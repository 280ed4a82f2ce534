using System.Globalization;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The pose sheet: the player's rig drawn through the blows of a weapon's chain, frame by frame,
/// from a few fixed views. This part holds what the sheets share: the views, the parts a sheet
/// counts, the blows a weapon's combo is made of, and the command line.
/// </summary>
public static partial class PoseSheet
{
    /// <summary>The parts of the figure a sheet tells apart, in the order it counts them.</summary>
    public static readonly string[] PartNames = ["body", "legLeft", "legRight", "armLeft", "armRight", "weapon"];

    /// <summary>One blow of a set's table, by the name the game gives it.</summary>
    public readonly record struct BlowRef(SwingSet Set, int Blow, string Name);

    /// <summary>
    /// A way of looking at the figure, in the body's own frame (X forward, Y up, Z to its
    /// right): how far a point stands across the page and up it, and how far it is from the
    /// viewer along the way the view looks (<see cref="Dir"/>), negative nearer.
    /// </summary>
    public sealed record View(string Name, Vector3 Right, Vector3 Up, Vector3 Dir)
    {
        public float U(Vector3 p) => Vector3.Dot(p, Right);
        public float V(Vector3 p) => Vector3.Dot(p, Up);
        public float Depth(Vector3 p) => Vector3.Dot(p, Dir);
    }

    /// <summary>
    /// A view by its name: the side from the figure's right, the front from ahead, the top
    /// straight down, and three from the front's left a little above.
    /// </summary>
    public static View ViewFor(string name) => name switch
    {
        "side" => new View(name, Vector3.UnitX, Vector3.UnitY, -Vector3.UnitZ),
        "front" => new View(name, -Vector3.UnitZ, Vector3.UnitY, -Vector3.UnitX),
        "top" => new View(name, Vector3.UnitZ, Vector3.UnitX, -Vector3.UnitY),
        "three" => Looking(name, Vector3.Normalize(new Vector3(1f, 0.45f, -0.8f))),
        _ => throw new ArgumentException($"no view \"{name}\" (known: side, front, top, three)"),
    };

    /// <summary>A view from <paramref name="toward"/>, the direction from the figure to the viewer.</summary>
    static View Looking(string name, Vector3 toward)
    {
        Vector3 look = -toward;
        Vector3 right = Vector3.Normalize(Vector3.Cross(look, Vector3.UnitY));
        Vector3 up = Vector3.Cross(right, look);
        return new View(name, right, up, look);
    }

    /// <summary>The blows a weapon's chain strikes, in order, at the length the combat tuning sets.</summary>
    public static List<BlowRef> ComboOf(ItemDefinition? weapon)
    {
        var tuning = CombatTuning.Current;
        SwingSet set = SwingSets.Of(weapon);
        int length = SwingSets.ChainLength(set, tuning);
        var chain = new List<BlowRef>(length);
        for (int position = 0; position < length; position++)
        {
            int blow = SwingSets.BlowAt(set, position, tuning);
            chain.Add(new BlowRef(set, blow, SwingContact.BlowName(set, blow)));
        }
        return chain;
    }

    /// <summary>
    /// The blow a --style names: a set and its blow counted from one (Dagger.2), a
    /// <see cref="SwingStyle"/> in the weapon's own set (its first blow of that style, else its
    /// finisher), a blow's name (cross_cut spelling
    /// Cross Cut), or a charged move's name; names are looked for first in the weapon's own set,
    /// then in every set in turn, and case is ignored. Null when nothing has that name.
    /// </summary>
    public static BlowRef? ResolveBlow(string text, ItemDefinition? weapon)
    {
        text = text.Trim();
        SwingSet own = SwingSets.Of(weapon);
        string[] dotted = text.Split('.');
        if (dotted.Length == 2)
        {
            return Enum.TryParse(dotted[0], true, out SwingSet named) && int.TryParse(dotted[1], out int number)
                && number >= 1 && number <= SwingContact.BlowCount(named)
                ? new BlowRef(named, number - 1, SwingContact.BlowName(named, number - 1))
                : null;
        }
        if (Enum.TryParse(text, true, out SwingStyle style) && !int.TryParse(text, out _))
        {
            for (int blow = 0; blow < SwingContact.BlowCount(own); blow++)
            {
                if (SwingSets.ContactClass(own, blow) == style)
                {
                    return new BlowRef(own, blow, SwingContact.BlowName(own, blow));
                }
            }
            int finisher = SwingContact.BlowCount(own) - 1;
            return new BlowRef(own, finisher, SwingContact.BlowName(own, finisher));
        }
        static bool Same(string a, string b) => string.Equals(a.Replace('_', ' '), b.Replace('_', ' '), StringComparison.OrdinalIgnoreCase);
        var sets = Enum.GetValues<SwingSet>().Where(s => s != own).Prepend(own).ToList();
        foreach (SwingSet set in sets)
        {
            int count = SwingContact.BlowCount(set);
            for (int blow = 0; blow < count; blow++)
            {
                string name = SwingContact.BlowName(set, blow);
                if (Same(name, text))
                {
                    return new BlowRef(set, blow, name);
                }
            }
        }
        foreach (SwingSet set in sets)
        {
            if (Player.ChargeStyleOf(set) is { } charge && Same(SwingContact.ChargeName(charge), text))
            {
                int blow = SwingContact.ChargeBlowOf(charge);
                return new BlowRef(set, blow, SwingContact.BlowName(set, blow));
            }
        }
        return null;
    }

    /// <summary>
    /// The options of a --posesheet command line. An unknown flag, or a flag with no value after
    /// it, is refused.
    /// </summary>
    public static SheetOptions Parse(string[] args)
    {
        var options = new SheetOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string flag = args[i];
            if (flag == "--posesheet")
            {
                continue;
            }
            if (flag == "--combo")
            {
                options = options with { Combo = true };
                continue;
            }
            if (i + 1 >= args.Length)
            {
                throw new ArgumentException($"{flag} needs a value");
            }
            string value = args[++i];
            float Number() => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)
                ? n
                : throw new ArgumentException($"{flag} needs a number, not \"{value}\"");
            options = flag switch
            {
                "--weapon" => options with { Weapon = value },
                "--style" => options with { Style = value },
                "--clip" => options with { Clip = value },
                "--state" => options with { State = value },
                "--frames" => options with { Frames = (int)Number() },
                "--views" => options with { Views = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) },
                "--px" => options with { Px = Number() },
                "--moving" => options with { Moving = Number() },
                "--air" => options with { Air = Number() },
                "--travel" => options with { Travel = Number() },
                "--swim" => options with { Swim = Number() },
                "--pitch" => options with { Pitch = Number() },
                "--from" => options with { From = Number() },
                "--to" => options with { To = Number() },
                "--under" => options with { Under = value },
                _ => throw new ArgumentException($"unknown flag {flag}"),
            };
        }
        return options;
    }
}
