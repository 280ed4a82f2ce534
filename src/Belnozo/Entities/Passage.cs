using System.Numerics;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// (→A.21) A walker's passage through a door: the leaf being worked, the
/// walker, how it lines up with the doorway, and when it may look and ask
/// the ledger again.
/// </summary>
public sealed class Passage
{
    /// <summary>The leaf being worked right now; null between doors.</summary>
    internal NpcDoorLeaf? Leaf;
    internal object? Walker;
    internal bool AlongX;
    internal float Plane;
    /// <summary>
    /// A walker is considered to be threading a door exactly while Leaf is set.
    /// </summary>
    internal int Side;
    /// <summary>
    /// These two are the earliest times the walker may look for a door again and ask the ledger
    /// again.
    /// </summary>
    internal double NextLook;
    internal double NextHold;

    /// <summary>A leaf the walker is being steered away from, until
    /// <see cref="SkipUntil"/> (→A.17).</summary>
    internal NpcDoorLeaf? Skip;
    internal double SkipUntil;

    /// <summary>Which leaf the walker is threading right now, if any.</summary>
    public NpcDoorLeaf? Door => Leaf;

    /// <summary>
    /// Waited holds how long the walker has been held back at this doorway.
    /// </summary>
    public float Waited { get; internal set; }

    /// <summary>The last grant this doorway's hold received.</summary>
    public NpcDoorLedger.Grant Grant { get; internal set; }

    public bool Active => Leaf != null;
}
