using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>A stack on the ground. 'ToHand' marks one that goes to a player's hand.</summary>
public sealed class DroppedItem
{
    /// <summary>
    /// Required, so a stack can never be created without the item it holds.
    /// </summary>
    public required ItemDefinition Item;
    public Vector3 Position;
    public float Age;
    public bool ToHand;
    /// <summary>
    /// Owner and OwnerKey are both optional; a stack may have neither.
    /// </summary>
    public Player? Owner;
    public object? OwnerKey;
    public int NetId;

        /// <summary>Whoever laid this down, if anyone.</summary>
        public Player? PutDownBy;

        /// <summary>Its place in the order things are laid down.</summary>
        public readonly long Serial = PutDown.Issue();
}
