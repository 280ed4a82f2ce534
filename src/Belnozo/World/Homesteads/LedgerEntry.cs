/*
 * Holds one ledger record: who owns it, where it was founded, and which lattice squares, boxes and
 * rectangles it covers. Every property is required at creation and cannot be reassigned
 * afterwards.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Belnozo.World.Homesteads;

/// One entry. <see cref="OwnerName"/> is stored alongside the owner's id;
/// <see cref="Boxes"/> carries per-square boxes.
internal sealed class LedgerEntry
{
    public required string Id { get; init; }
    public required long Owner { get; init; }
    public required string OwnerName { get; init; }
    public required string Name { get; init; }
    public required int FounderX { get; init; }
    public required int FounderZ { get; init; }
    public required Lattice[] Squares { get; init; }
    public required SquareBox[] Boxes { get; init; }
    public required Features.RectI[] Rects { get; init; }
    /// <summary>
    /// Init-only fixes which set is referenced, not its contents, so callers can still add or
    /// remove lattices.
    /// </summary>
    public required HashSet<Lattice> Set { get; init; }
}
