using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// Which swing set a held weapon swings, and how a chain walks the set's blows. The blows
/// themselves are <see cref="SwingContact.Table"/>'s; what counts as a dagger or a hatchet is
/// <see cref="DualPairs"/>' to say, so nothing here measures a weapon.
/// </summary>
public static class SwingSets
{
    /// <summary>
    /// The set <paramref name="item"/> swings. The bare hand, a meal, a lone shield, a bow and a
    /// musket fight in the one-handed sword's set; a dagger is a dagger whatever its length; a
    /// sword or an axe under the micro line swings the dagger's or the hand axe's set, and one that
    /// rides the back swings two-handed; a pair of blades swings the pair's set, and a weapon with a
    /// shield keeps its own.
    /// </summary>
    public static SwingSet Of(ItemDefinition? item)
    {
        if (item is not { Category: ItemCategory.Weapon }) return SwingSet.Sword1H;
        if (Shields.ShieldOf(item) is { }) return Of(item.Pair!.Right);
        if (item.Pair is { } pair)
            return DualPairs.FamilyOf(pair.Right.Archetype) == BladeFamily.Axe ? SwingSet.DualAxes : SwingSet.DualDaggers;
        switch (DualPairs.MicroFamily(item))
        {
            case BladeFamily.Sword:
                return SwingSet.Dagger;
            case BladeFamily.Axe:
                return Sheaths.SlotFor(item) == SheathSlot.Back ? SwingSet.Axe2H : SwingSet.Axe1H;
        }
        return Of(item.Archetype, Sheaths.SlotFor(item));
    }

    /// <summary>
    /// What a mob holding <paramref name="weapon"/> and <paramref name="offHand"/> swings: only two
    /// micro blades of one family swing the paired chain; anything else is the main hand's set.
    /// </summary>
    public static SwingSet Of(ItemDefinition? weapon, ItemDefinition? offHand)
    {
        if (weapon != null && offHand != null)
        {
            var family = DualPairs.MicroFamily(weapon);
            if (family != BladeFamily.None && family == DualPairs.MicroFamily(offHand))
                return family == BladeFamily.Axe ? SwingSet.DualAxes : SwingSet.DualDaggers;
        }
        return Of(weapon);
    }

    /// <summary>
    /// The set from an archetype and where it is sheathed, with no drawing to measure: the
    /// archetype comes first, then a back sheath makes a sword or an axe two-handed.
    /// </summary>
    public static SwingSet Of(Archetype? archetype, SheathSlot slot) => archetype switch
    {
        Archetype.Dagger => SwingSet.Dagger,
        Archetype.Spear => SwingSet.Spear,
        Archetype.Pickaxe => SwingSet.Pickaxe,
        Archetype.Greatsword => SwingSet.Sword2H,
        Archetype.Sword or Archetype.Staff => slot == SheathSlot.Back ? SwingSet.Sword2H : SwingSet.Sword1H,
        Archetype.Axe or Archetype.Hammer => slot == SheathSlot.Back ? SwingSet.Axe2H : SwingSet.Axe1H,
        _ => SwingSet.Sword1H,
    };

    /// <summary>The set the stock weapon of <paramref name="archetype"/> swings; the bare hand's
    /// with none. Asked of a fresh stock weapon each time, so it follows the micro dials.</summary>
    public static SwingSet OfStock(Archetype? archetype)
        => archetype is { } a ? Of(ItemDefinition.NewWeapon(a)) : SwingSet.Sword1H;

    /// <summary>Swung in two hands: the long sword and the long axe.</summary>
    public static bool TwoHanded(SwingSet set) => set is SwingSet.Sword2H or SwingSet.Axe2H;

    /// <summary>Held in both hands: the two-handers and the spear.</summary>
    public static bool BothHands(SwingSet set) => TwoHanded(set) || set == SwingSet.Spear;

    /// <summary>An axe's chops: the hand axe, the long axe and the paired axes.</summary>
    public static bool AxeFamily(SwingSet set) => set is SwingSet.Axe1H or SwingSet.Axe2H or SwingSet.DualAxes;

    /// <summary>A pair of blades.</summary>
    public static bool Dual(SwingSet set) => set is SwingSet.DualDaggers or SwingSet.DualAxes;

    /// <summary>
    /// How many blows the player's chain walks before it starts over: the set's own combo dial,
    /// held between two blows and the whole table.
    /// </summary>
    public static int ChainLength(SwingSet set, CombatConfig tuning)
    {
        int blows = SwingContact.BlowCount(set);
        int dial = set switch
        {
            SwingSet.Dagger => tuning.ComboBlowsDagger,
            SwingSet.Pickaxe => tuning.ComboBlowsPickaxe,
            _ when BothHands(set) => tuning.ComboBlowsTwoHand,
            _ => tuning.ComboBlowsOneHand,
        };
        return Math.Clamp(dial, Math.Min(2, blows), blows);
    }

    /// <summary>The blow at chain <paramref name="position"/> under the tuning's chain length.</summary>
    public static int BlowAt(SwingSet set, int position, CombatConfig tuning)
        => BlowAt(set, position, ChainLength(set, tuning));

    /// <summary>
    /// The blow at <paramref name="position"/> of a chain of <paramref name="length"/>: the opener
    /// first and the finisher last. A shorter chain drops blows from the middle (the dagger at 3:
    /// 0, 1, 3); a longer one repeats the blows before the finisher (the sword at 5: 0, 1, 2, 0, 3).
    /// </summary>
    public static int BlowAt(SwingSet set, int position, int length)
    {
        int blows = SwingContact.BlowCount(set);
        length = Math.Max(1, length);
        int at = ((position % length) + length) % length;
        if (at == length - 1 && length > 1) return blows - 1;
        return at % Math.Max(1, blows - 1);
    }

    /// <summary>Where <paramref name="blow"/> first falls in a chain of <paramref name="length"/>,
    /// or -1 when the chain never swings it.</summary>
    public static int PositionOf(SwingSet set, int blow, int length)
    {
        for (int position = 0; position < Math.Max(1, length); position++)
            if (BlowAt(set, position, length) == blow) return position;
        return -1;
    }

    /// <summary>The shape the body draws <paramref name="blow"/> in.</summary>
    public static SwingStyle ContactClass(SwingSet set, int blow) => SwingContact.Def(set, blow).Style;

    /// <summary>Which blade of a pair lands <paramref name="blow"/>; a single weapon's right hand.</summary>
    public static BladeStrikes StrikesOf(SwingSet set, int blow) => SwingContact.Def(set, blow).Strikes;

    /// <summary>How many blades land <paramref name="blow"/>.</summary>
    public static int StrikeCount(SwingSet set, int blow) => StrikesOf(set, blow) == BladeStrikes.Both ? 2 : 1;

    /// <summary>
    /// The share of the swing's seconds the blow at chain <paramref name="position"/> takes. The
    /// opener is 1 and the rest are spread so the chain's mean is 1 at every length.
    /// </summary>
    public static float Tempo(SwingSet set, int position, CombatConfig tuning)
        => Spread(set, position, tuning, set == SwingSet.Dagger ? tuning.DaggerTempo : null, static d => d.Tempo);

    /// <summary>The share of the swing's damage the blow at chain <paramref name="position"/> deals,
    /// spread as <see cref="Tempo"/> is.</summary>
    public static float Damage(SwingSet set, int position, CombatConfig tuning)
        => Spread(set, position, tuning, set == SwingSet.Dagger ? tuning.DaggerDamage : null, static d => d.Damage);

    /// <summary>The knock of the blow at chain <paramref name="position"/>, against the opener's.</summary>
    public static float Knock(SwingSet set, int position, CombatConfig tuning)
    {
        var table = SwingContact.Table(set);
        float opener = table[BlowAt(set, 0, tuning)].Knock;
        return table[BlowAt(set, position, tuning)].Knock / opener;
    }

    /// <summary>
    /// How far ahead of the feet the set's smash meets the floor, as a multiple of
    /// <see cref="CombatConfig.AirSmashStrikeAheadMetres"/>: the short blades strike nearer, the
    /// long ones and the spear further.
    /// </summary>
    public static float SmashStrikeAhead(SwingSet set, ItemDefinition? weapon) => set switch
    {
        // Each where the set's drawn weapon meets the floor at the held impact.
        SwingSet.Dagger or SwingSet.DualDaggers => 0.84f,
        SwingSet.Pickaxe => 0.81f,
        SwingSet.Sword1H => 1.42f,
        SwingSet.Axe1H => 1.13f,
        SwingSet.Sword2H => 1.84f,
        SwingSet.Axe2H => 1.52f,
        SwingSet.Spear => 2.25f,
        SwingSet.DualAxes => 1f,
        _ => throw new ArgumentOutOfRangeException(nameof(set), set, "no such swing set"),
    };

    /// <summary>
    /// A per-blow figure at a chain position: the opener is 1, and every later blow takes its
    /// weight's share of what is left, so the chain's mean is 1. A dial array, when given, is
    /// read in place of the table's own figure.
    /// </summary>
    private static float Spread(SwingSet set, int position, CombatConfig tuning, float[]? dial, Func<BlowDef, float> figure)
    {
        var table = SwingContact.Table(set);
        int length = ChainLength(set, tuning);
        int at = ((position % length) + length) % length;
        if (at == 0) return 1f;
        float Weight(int blow) => dial != null && blow < dial.Length && dial[blow] > 0f ? dial[blow] : figure(table[blow]);
        float rest = 0f;
        for (int i = 1; i < length; i++) rest += Weight(BlowAt(set, i, length));
        return Weight(BlowAt(set, at, length)) * (length - 1) / rest;
    }
}
