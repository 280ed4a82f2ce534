using System.Collections.Generic;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class DrawnStruckSelfTest
{
    // A weapon on the floor: the kit it is drawn with, the swing set it fights with and its length.
    private sealed partial record FloorWeapon
    {
        public Kit Kit { get; init; }
        public SwingSet Set { get; init; }
        public float LengthMetres { get; init; }

        /// <summary>
        /// Positional order is Id, Item, Kit, Set, LengthMetres; Id and Item come from the other
        /// part of this partial record, so reordering these out parameters silently shifts tuple
        /// deconstruction at every call site.
        /// </summary>
        public void Deconstruct(out string Id, out ItemDefinition Item, out Kit Kit, out SwingSet Set,
            out float LengthMetres)
        {
            Id = this.Id;
            Item = this.Item;
            Kit = this.Kit;
            Set = this.Set;
            LengthMetres = this.LengthMetres;
        }
    }

    // One labelled pose and the floor height it must stay above.
    private readonly record struct FloorCase(string Label, CharacterState State, float Floor);

    // The mobs one blow of a swing set landed on.
    private sealed record StruckBy(SwingSet Set, int Blow, SortedSet<int> Mobs);

    /// <summary>
    /// Values are fixed explicitly, so inserting a state must not renumber the existing ones.
    /// </summary>
    private enum Footing
    {
        Standing = 0,
        Walking = 1,
        Aloft = 2,
        Riding = 3,
    }
}
